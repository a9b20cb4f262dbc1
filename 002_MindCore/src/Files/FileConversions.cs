namespace Mind.Core.Files;

/// <summary>
/// Qué se puede convertir en qué: la tabla de rutas que comparten lo que se
/// enseña y lo que se hace.
/// </summary>
public static class FileConversions
{
    /// <summary>El tope de lo que se sube de una vez.</summary>
    public const long MaxBytes = 2L * 1024 * 1024 * 1024;

    /// <summary>Lo que un convertidor todavía puede coger de la mano de una vez.</summary>
    public const long MaxInMemoryBytes = 200L * 1024 * 1024;

    public static readonly FileFormat Png = new("png", "PNG", FileGroup.Imagen);
    public static readonly FileFormat Jpg = new("jpg", "JPEG", FileGroup.Imagen);
    public static readonly FileFormat Webp = new("webp", "WebP", FileGroup.Imagen);
    public static readonly FileFormat Heic = new("heic", "HEIC", FileGroup.Imagen);
    public static readonly FileFormat Avif = new("avif", "AVIF", FileGroup.Imagen);
    public static readonly FileFormat Gif = new("gif", "GIF", FileGroup.Imagen);
    public static readonly FileFormat Bmp = new("bmp", "BMP", FileGroup.Imagen);
    public static readonly FileFormat Tiff = new("tiff", "TIFF", FileGroup.Imagen);
    public static readonly FileFormat Ico = new("ico", "Icono de Windows", FileGroup.Imagen);

    public static readonly FileFormat Pdf = new("pdf", "PDF", FileGroup.Documento);
    public static readonly FileFormat Docx = new("docx", "Word", FileGroup.Documento);
    public static readonly FileFormat Odt = new("odt", "OpenDocument", FileGroup.Documento);
    public static readonly FileFormat Rtf = new("rtf", "Texto enriquecido", FileGroup.Documento);
    public static readonly FileFormat Txt = new("txt", "Texto", FileGroup.Documento);
    public static readonly FileFormat Md = new("md", "Markdown", FileGroup.Documento);
    public static readonly FileFormat Html = new("html", "Página web", FileGroup.Documento);
    public static readonly FileFormat Epub = new("epub", "Libro electrónico", FileGroup.Documento);

    public static readonly FileFormat Xlsx = new("xlsx", "Excel", FileGroup.Hoja);
    public static readonly FileFormat Ods = new("ods", "OpenDocument", FileGroup.Hoja);
    public static readonly FileFormat Csv = new("csv", "CSV", FileGroup.Hoja);

    public static readonly FileFormat Mp3 = new("mp3", "MP3", FileGroup.Audio);
    public static readonly FileFormat M4a = new("m4a", "M4A", FileGroup.Audio);
    public static readonly FileFormat Wav = new("wav", "WAV", FileGroup.Audio);
    public static readonly FileFormat Flac = new("flac", "FLAC", FileGroup.Audio);
    public static readonly FileFormat Aac = new("aac", "AAC", FileGroup.Audio);
    public static readonly FileFormat Ogg = new("ogg", "OGG", FileGroup.Audio);
    public static readonly FileFormat Wma = new("wma", "WMA", FileGroup.Audio);

    public static readonly FileFormat Mp4 = new("mp4", "MP4", FileGroup.Video);
    public static readonly FileFormat Mov = new("mov", "QuickTime", FileGroup.Video);
    public static readonly FileFormat Avi = new("avi", "AVI", FileGroup.Video);
    public static readonly FileFormat Mkv = new("mkv", "MKV", FileGroup.Video);
    public static readonly FileFormat Webm = new("webm", "WebM", FileGroup.Video);
    public static readonly FileFormat Wmv = new("wmv", "WMV", FileGroup.Video);

    private static readonly FileFormat[] All =
    [
        Png, Jpg, Webp, Heic, Avif, Gif, Bmp, Tiff, Ico,
        Pdf, Docx, Odt, Rtf, Txt, Md, Html, Epub,
        Xlsx, Ods, Csv,
        Mp3, M4a, Wav, Flac, Aac, Ogg, Wma,
        Mp4, Mov, Avi, Mkv, Webm, Wmv,
    ];

    /// <summary>Extensiones que también se admiten tal cual.</summary>
    /// <remarks>
    /// Los .htm, .jpeg o .heif de toda la vida. Sin esto la extensión no se encuentra
    /// y el archivo se daría por tipo desconocido.
    /// </remarks>
    private static readonly Dictionary<string, string> Aliases = new(StringComparer.OrdinalIgnoreCase)
    {
        ["jpeg"] = "jpg",
        ["jpe"] = "jpg",
        ["tif"] = "tiff",
        ["heif"] = "heic",
        ["htm"] = "html",
        ["markdown"] = "md",
        ["text"] = "txt",
    };

    /// <summary>De dónde se convierte hacia dónde, sin pensárselo dos veces.</summary>
    /// <remarks>
    /// Cada grupo sale hacia lo que le sirve: una imagen no acaba en Excel ni un
    /// documento en audio. Un audio pasa a otro formato de audio; un vídeo, a otro
    /// de vídeo o a solo su audio.
    /// </remarks>
    private static readonly FileFormat[] ImageSources = [Png, Jpg, Webp, Heic, Avif, Gif, Bmp, Tiff, Ico];
    /// <summary>
    /// Pdf appears here so an image can become a printable page.
    /// </summary>
    private static readonly FileFormat[] ImageTargets = [Png, Jpg, Gif, Bmp, Tiff, Ico, Pdf];

    private static readonly FileFormat[] DocumentSources = [Pdf, Docx, Odt, Rtf, Txt, Md, Html, Epub];
    /// <summary>
    /// Png and Jpg let a document be rendered as an image.
    /// </summary>
    private static readonly FileFormat[] DocumentTargets = [Pdf, Docx, Rtf, Txt, Md, Html, Png, Jpg];

    private static readonly FileFormat[] SheetSources = [Xlsx, Ods, Csv];
    /// <summary>
    /// Ods is readable but not a target, since SheetConversions only writes xlsx, csv, html and md.
    /// </summary>
    private static readonly FileFormat[] SheetTargets = [Xlsx, Csv, Html, Md, Pdf];

    private static readonly FileFormat[] AudioSources = [Mp3, M4a, Wav, Flac, Aac, Ogg, Wma];
    /// <summary>
    /// Aac and Ogg can be read but not produced.
    /// </summary>
    private static readonly FileFormat[] AudioTargets = [Mp3, M4a, Wav, Flac, Wma];

    private static readonly FileFormat[] VideoSources = [Mp4, Mov, Avi, Mkv, Webm, Wmv];
    private static readonly FileFormat[] VideoTargets = [Mp4, Wmv];

    /// <summary>
    /// Built once from the group tables, so adding a format means adding it to All and to a source
    /// or target array.
    /// </summary>
    private static readonly Dictionary<string, FileFormat[]> Routes = Build();

    /// <summary>Las extensiones por las que se puede empezar, en orden.</summary>
    public static readonly IReadOnlyList<string> SourceExtensions = [.. Routes.Keys.Order(StringComparer.Ordinal)];

    /// <summary>
    /// Later Add calls overwrite earlier keys, so a format listed as source in two groups keeps
    /// only the last group's targets.
    /// </summary>
    private static Dictionary<string, FileFormat[]> Build()
    {
        Dictionary<string, FileFormat[]> routes = new(StringComparer.OrdinalIgnoreCase);
        Add(routes, ImageSources, ImageTargets);
        Add(routes, DocumentSources, DocumentTargets);
        Add(routes, SheetSources, SheetTargets);
        Add(routes, AudioSources, AudioTargets);
        // Video also goes to every audio target, extracting the sound track; wmv to mp4 and mp4 to
        // wmv stay, the other way is dropped by Add.
        Add(routes, VideoSources, [.. VideoTargets, .. AudioTargets]);
        return routes;
    }

    /// <summary>
    /// Targets equal to the source are removed, so a pdf source never lists pdf and a wav never
    /// lists wav.
    /// </summary>
    private static void Add(Dictionary<string, FileFormat[]> routes, FileFormat[] sources, FileFormat[] targets)
    {
        foreach (FileFormat source in sources)
        {
            /* Nunca a sí mismo: un png que sale en png es reexportar, no convertir. */
            routes[source.Extension] = [.. targets.Where(target => target != source)];
        }
    }

    /// <summary>Las extensiones alternativas que también se reconocen.</summary>
    public static IReadOnlyList<string> AliasExtensions => [.. Aliases.Keys];

    /// <summary>El formato de esa extensión, o <c>null</c> si no se reconoce.</summary>
    public static FileFormat? Find(string? extension)
    {
        // Empty input gives null rather than matching a format; aliases resolve first, so "jpeg"
        // finds Jpg.
        string clean = Normalize(extension);
        return clean.Length == 0 ? null : All.FirstOrDefault(format => format.Extension == clean);
    }

    /// <summary>
    /// A qué se puede pasar un archivo de esa extensión. Vacío cuando ni se conoce –ej.
    /// un .css o un .apk pegado por error.
    /// </summary>
    public static IReadOnlyList<FileFormat> TargetsFor(string? extension) =>
        Routes.TryGetValue(Normalize(extension), out FileFormat[]? targets) ? targets : [];

    /// <summary>
    /// True only for extensions that are sources; an unknown or empty extension gives an empty
    /// target list.
    /// </summary>
    public static bool CanConvert(string? extension) => TargetsFor(extension).Count > 0;

    /// <summary>De cualquier forma que venga – "jpeg", ".JPG", " text" – la canónica.</summary>
    public static string Normalize(string? extension)
    {
        // ".JPG " becomes "jpg", then the alias table turns "jpeg" into "jpg"; aliases are never
        // chained.
        string clean = (extension ?? string.Empty).Trim().TrimStart('.').ToLowerInvariant();
        return Aliases.TryGetValue(clean, out string? canonical) ? canonical : clean;
    }

    /// <summary>Tamaño legible: "12 MB", "300 KB".</summary>
    public static string DescribeSize(long bytes) =>
        bytes >= 1024L * 1024 * 1024 ? $"{bytes / 1024d / 1024 / 1024:0.#} GB"
        : bytes >= 1024 * 1024 ? $"{bytes / 1024d / 1024:0.#} MB"
        : bytes >= 1024 ? $"{bytes / 1024d:0.#} KB"
        : $"{bytes} B";
}
