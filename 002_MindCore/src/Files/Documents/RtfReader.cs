using System;
using System.Collections.Generic;
using System.IO;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace Mind.Core.Files.Documents;

/// <summary>
/// Traduce un documento RTF a Markdown sin bibliotecas externas. RTF guarda los caracteres que
/// no son ASCII como códigos numéricos (<c>\uNNNN?</c>), el resto según la tabla de códigos del
/// documento, así que se mantiene esa tabla y se decodifican los bytes escondidos.
/// </summary>
public static partial class RtfReader
{
    /// <summary>Destinos cuyo contenido no debe llegar al texto.</summary>
    private static readonly HashSet<string> SkippedDestinations = new(
    [
        "fonttbl", "colortbl", "stylesheet", "info", "pict", "object", "header", "headerl",
        "headerr", "headerf", "footer", "footerl", "footerr", "footerf", "listtable",
        "listoverridetable", "rsidtbl", "generator", "xmlnstbl", "themedata", "colorschememapping",
        "latentstyles", "datastore", "mmathPr", "pgdsctbl", "pntext", "listtext", "footnote",
        "annotation", "bkmkstart", "bkmkend", "shppict", "nonshppict", "filetbl", "revtbl",
    ]);

    /// <summary>
    /// The provider has to be registered before any Parser is built, because the field initialiser
    /// asks for code page 1252, which .NET does not include by default.
    /// </summary>
    static RtfReader() =>
        // Los códigos heredados (1250, 1252…) no vienen registrados por defecto en .NET.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

    public static string ToMarkdown(string rtf)
    {
        // Only the opening signature is checked, after any leading whitespace; a malformed body is
        // still parsed as far as it goes.
        if (!rtf.TrimStart().StartsWith("{\\rtf", StringComparison.Ordinal))
        {
            throw new InvalidDataException("No es un archivo RTF.");
        }

        // Finish must run after Run, because it closes the last paragraph and any open table.
        var parser = new Parser(rtf);
        parser.Run();
        return parser.Finish();
    }

    /// <summary>
    /// <c>{\field{\*\fldinst HYPERLINK "https://…"}{\fldrslt ancla}}</c>. La instrucción se
    /// acumula entera y se busca al cerrar su grupo.
    /// </summary>
    [GeneratedRegex("HYPERLINK\\s+\"([^\"]+)\"", RegexOptions.IgnoreCase)]
    private static partial Regex HyperlinkInstruction();

    /// <summary>Estado que se apila con cada grupo abierto (<c>{ … }</c>).</summary>
    private sealed class State
    {
        public bool Bold;
        public bool Italic;
        public bool Skip;
        public int UnicodeSkip = 1;
        public bool FieldInstruction;
        public string? Href;

        /// <summary>
        /// A shallow copy is enough because every field is a value or an immutable string. A child
        /// group can change its copy without touching its parent.
        /// </summary>
        public State Copy() => (State)MemberwiseClone();
    }

    /// <summary>Recorre el RTF símbolo a símbolo.</summary>
    private sealed class Parser
    {
        private readonly string _rtf;
        private readonly Stack<State> _states = new();
        private State _state = new();

        private readonly List<(string Block, bool IsList)> _blocks = [];
        private InlineMarkdown _paragraph = new();

        /// <summary>
        /// Bytes from consecutive \'XX escapes are collected and decoded together, so multi-byte
        /// code pages get whole sequences.
        /// </summary>
        private readonly List<byte> _pendingBytes = new();
        private readonly StringBuilder _fieldInstruction = new();
        /// <summary>
        /// 1252 applies until \ansicpg names another page.
        /// </summary>
        private Encoding _encoding = Encoding.GetEncoding(1252);

        private string? _nextHref;
        private int _skipChars;

        // Si un párrafo queda dentro de tabla, se reconstruye como tabla de Markdown.
        private int _heading;
        private bool _isListItem;
        private bool _inTable;
        private List<IReadOnlyList<string>>? _table;
        private List<string> _row = [];

        public Parser(string rtf) => _rtf = rtf;

        public void Run()
        {
            var i = 0;
            while (i < _rtf.Length)
            {
                var c = _rtf[i];

                if (c == '{')
                {
                    // Pending bytes belong to the outer group, so they are decoded with its
                    // formatting before the new state takes over.
                    FlushBytes();
                    _states.Push(_state);
                    _state = _state.Copy();
                    i++;
                }
                else if (c == '}')
                {
                    FlushBytes();
                    EndGroup();
                    i++;
                }
                else if (c == '\\')
                {
                    i = ControlWord(i);
                }
                else
                {
                    // Los saltos de línea reales del código RTF no significan nada.
                    if (c is not ('\n' or '\r'))
                    {
                        Character(c.ToString());
                    }

                    i++;
                }
            }

            FlushBytes();
        }

        public string Finish()
        {
            EndParagraph();
            EmitTable();

            return OfficeZip.Join(_blocks);
        }

        private void EndGroup()
        {
            var fieldInstruction = _state.FieldInstruction;
            // A stray '}' with no open group falls back to a fresh state instead of failing.
            _state = _states.Count > 0 ? _states.Pop() : new State();

            // The URL is extracted only when the outermost instruction group closes. Nested groups
            // inside the instruction keep adding to the same buffer.
            if (fieldInstruction && !_state.FieldInstruction)
            {
                var match = HyperlinkInstruction().Match(_fieldInstruction.ToString());
                if (match.Success)
                {
                    _nextHref = match.Groups[1].Value;
                }

                _fieldInstruction.Clear();
            }
        }

        /// <summary>
        /// <c>\word[-|n] </c> o un símbolo suelto. Devuelve la posición desde la que sigue la
        /// lectura, que tras una palabra es donde acaba su parámetro.
        /// </summary>
        private int ControlWord(int start)
        {
            var i = start + 1;
            if (i >= _rtf.Length)
            {
                return i;
            }

            if (!char.IsAsciiLetter(_rtf[i]))
            {
                // Símbolos: \' byte en hexadecimal, \~ espacio fijo, \- guion opcional y los que
                // obedecen a la propia barra o a las llaves.
                var symbol = _rtf[i];
                i++;

                switch (symbol)
                {
                    case '\'' when i + 1 < _rtf.Length &&
                                   byte.TryParse(_rtf.AsSpan(i, 2), NumberStyles.HexNumber, null, out var b):
                        if (_skipChars > 0)
                        {
                            _skipChars--;
                        }
                        else if (!_state.Skip)
                        {
                            _pendingBytes.Add(b);
                        }

                        return i + 2;

                    // An incomplete \' escape is dropped and reading resumes right after it.
                    case '\'':
                        return i;

                    case '*':
                        // \* marca los destinos que un programa no sabe interpretar: se ignoran.
                        if (!_state.FieldInstruction)
                        {
                            // Inside an instruction, \* must not hide the text, or the HYPERLINK
                            // target would be lost.
                            _state.Skip = true;
                        }

                        return i;

                    case '~': Character("\u00A0"); return i;
                    case '_': Character("-"); return i;
                    // An optional hyphen only marks where a word may break, so it adds nothing to
                    // the text.
                    case '-': return i;

                    case '\n' or '\r':
                        // En RTF un salto de línea real equivale a un párrafo nuevo.
                        EndParagraph();
                        return i;

                    default:
                        Character(symbol.ToString());
                        return i;
                }
            }

            var wordStart = i;
            while (i < _rtf.Length && char.IsAsciiLetter(_rtf[i]))
            {
                i++;
            }

            var word = _rtf[wordStart..i];

            var numberStart = i;
            if (i < _rtf.Length && _rtf[i] == '-')
            {
                i++;
            }

            while (i < _rtf.Length && char.IsAsciiDigit(_rtf[i]))
            {
                i++;
            }

            // The parameter is null when there are no digits, when only a '-' is present, or when
            // the number overflows an int.
            int? parameter = i > numberStart && int.TryParse(_rtf.AsSpan(numberStart, i - numberStart), out var n)
                ? n : null;

            // Un espacio tras una palabra es el propio delimitador, no texto.
            if (i < _rtf.Length && _rtf[i] == ' ')
            {
                i++;
            }

            Apply(word, parameter);
            return i;
        }

        private void Apply(string word, int? parameter)
        {
            // These words are handled before the Skip check, so they can clear a Skip set by an
            // earlier \*.
            if (word == "fldinst")
            {
                _state.FieldInstruction = true;
                _state.Skip = false;
                return;
            }

            if (word == "fldrslt")
            {
                // El texto enlazable va dentro de un destino; el \* del inicio no lo debe
                // tachar o se perdería justo lo que se quiere reconstruir.
                _state.Href = _nextHref;
                _state.Skip = false;
                _nextHref = null;
                return;
            }

            // A skipped destination switches on Skip only for its own group, which is restored
            // when the group closes.
            if (SkippedDestinations.Contains(word))
            {
                _state.Skip = true;
                return;
            }

            if (_state.Skip)
            {
                return;
            }

            // Earlier bytes are decoded with the formatting in force before this word changes it.
            FlushBytes();

            switch (word)
            {
                case "b":
                    // A bare \b has a null parameter, which is not 0, so it turns bold on. Only
                    // \b0 turns it off.
                    _state.Bold = parameter != 0;
                    break;

                case "i":
                    _state.Italic = parameter != 0;
                    break;

                case "plain":
                    _state.Bold = _state.Italic = false;
                    break;

                case "par":
                    EndParagraph();
                    break;

                case "line":
                    Character("\n");
                    break;

                case "tab":
                    Character("\t");
                    break;

                case "emdash":
                    Character("—");
                    break;

                case "endash":
                    Character("–");
                    break;

                case "bullet":
                    Character("•");
                    break;

                case "lquote":
                    Character("‘");
                    break;

                case "rquote":
                    Character("’");
                    break;

                case "ldblquote":
                    Character("“");
                    break;

                case "rdblquote":
                    Character("”");
                    break;

                case "pard":
                    // El párrafo se reinicia y llegan sus propiedades antes del texto.
                    _heading = 0;
                    _isListItem = false;
                    _inTable = false;
                    break;

                case "outlinelevel" when parameter.HasValue:
                    // \outlinelevel0 gives "#" and \outlinelevel8 is clamped to "######".
                    _heading = Math.Clamp(parameter.Value + 1, 1, 6);
                    break;

                case "pnlvlblt":
                case "pnlvlbody":
                case "ls":
                    _isListItem = true;
                    break;

                case "intbl":
                    _inTable = true;
                    break;

                case "cell":
                    EndCell();
                    break;

                case "row":
                    EndRow();
                    break;

                case "ansicpg":
                    // La página de códigos que decodificará los bytes de \'XX.
                    if (parameter.HasValue)
                    {
                        try
                        {
                            _encoding = Encoding.GetEncoding(parameter.Value);
                        }
                        catch (Exception ex) when (ex is ArgumentException or NotSupportedException)
                        {
                            // Una página ilegible se deja seguir, no aborta el documento.
                            // Se queda la anterior; mejor un texto imperfecto que ninguno.
                        }
                    }
                    break;

                case "u" when parameter.HasValue:
                    // \uNNNN es con signo; los valores por encima de 32767 llegan en negativo.
                    Character(((char)(short)parameter.Value).ToString());

                    // Tras \u suelen ir caracteres de reemplazo legacy (normalmente '?') que
                    // hay que desechar: tantos como declare \ucN.
                    _skipChars = _state.UnicodeSkip;
                    break;

                case "uc" when parameter.HasValue:
                    _state.UnicodeSkip = Math.Max(0, parameter.Value);
                    break;
            }
        }

        private void Character(string text)
        {
            // The fallback is consumed before any other check, so it is dropped even inside a
            // field instruction.
            if (_skipChars > 0)
            {
                _skipChars--;
                return;
            }

            FlushBytes();
            if (_state.FieldInstruction)
            {
                _fieldInstruction.Append(text);
                return;
            }

            if (_state.Skip)
            {
                return;
            }

            _paragraph.Add(text, _state.Bold, _state.Italic, _state.Href);
        }

        /// <summary>Decodifica los bytes de <c>\'XX</c> acumulados con la codificación vigente.</summary>
        private void FlushBytes()
        {
            if (_pendingBytes.Count == 0)
            {
                return;
            }

            // The span reads the list without copying it; Clear comes only after decoding has
            // finished.
            var text = _encoding.GetString(CollectionsMarshal.AsSpan(_pendingBytes));
            _pendingBytes.Clear();

            if (_state.FieldInstruction)
            {
                _fieldInstruction.Append(text);
            }
            else if (!_state.Skip)
            {
                _paragraph.Add(text, _state.Bold, _state.Italic, _state.Href);
            }
        }

        private void EndParagraph()
        {
            FlushBytes();
            var text = _paragraph.ToString().Trim();
            _paragraph = new InlineMarkdown();

            if (_inTable)
            {
                // Dentro de tabla el párrafo es una celda aún sin cerrar.
                if (text.Length > 0)
                {
                    // In a table, the text goes back into the open paragraph with a trailing
                    // space, so several paragraphs in one cell join with spaces when EndCell trims
                    // them.
                    _paragraph.Add(text + " ", false, false, null);
                }

                return;
            }

            // Leaving the table writes it out before this paragraph, which keeps the blocks in
            // document order.
            EmitTable();

            if (text.Length == 0)
            {
                return;
            }

            if (_heading > 0)
            {
                _blocks.Add(($"{new string('#', _heading)} {Export.MarkdownInline.Plain(text).ReplaceLineEndings(" ")}", false));
            }
            else if (_isListItem)
            {
                // Bullet glyphs typed into the text are stripped so the item does not carry two
                // markers.
                _blocks.Add(($"- {text.TrimStart('•', '·', '-', ' ', '\t').ReplaceLineEndings(" ")}", true));
            }
            else
            {
                _blocks.Add((text, false));
            }
        }

        private void EndCell()
        {
            FlushBytes();
            _row.Add(_paragraph.ToString().Trim());
            _paragraph = new InlineMarkdown();
        }

        private void EndRow()
        {
            // A non-null table marks that a table has started, even if every row ends up empty.
            _table ??= [];

            // Rows whose cells are all empty are dropped.
            if (_row.Any(cell => cell.Length > 0))
            {
                _table.Add(_row);
            }

            _row = [];
        }

        private void EmitTable()
        {
            if (_table is null)
            {
                return;
            }

            // A table with no kept rows adds no block.
            if (_table.Count > 0)
            {
                _blocks.Add((MarkdownTable.Build(_table), false));
            }

            _table = null;
        }
    }
}
