using System.IO;
using System.Net;

namespace Mind.Core.Files;

/// <summary>
/// Una imagen suelta adaptada a una página impresa, sin un píxel de más.
/// </summary>
public static class ImagePage
{
    /// <summary>
    /// The file name is HTML-encoded in the title; max-height 10in keeps the image within one
    /// printed page.
    /// </summary>
    public static string Html(string fileName, byte[] png) =>
        $$"""
        <!DOCTYPE html>
        <html lang="es">
        <head>
        <meta charset="utf-8" />
        <title>{{WebUtility.HtmlEncode(Path.GetFileNameWithoutExtension(fileName))}}</title>
        <style>
        html, body { margin: 0; background: #fff; }
        img { display: block; margin: 0 auto; max-width: 100%; max-height: 10in; object-fit: contain; }
        </style>
        </head>
        <body><img alt="" src="data:image/png;base64,{{Convert.ToBase64String(png)}}" /></body>
        </html>
        """;
}
