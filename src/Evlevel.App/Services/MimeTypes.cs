namespace Evlevel.App.Services;

/// <summary>The MIME type an upload is sent with, from the file's extension.</summary>
public static class MimeTypes
{
    public static string Of(string path) => Path.GetExtension(path).ToLowerInvariant() switch
    {
        ".png" => "image/png", ".jpg" or ".jpeg" => "image/jpeg", ".gif" => "image/gif", ".webp" => "image/webp",
        ".bmp" => "image/bmp", ".svg" => "image/svg+xml", ".pdf" => "application/pdf", ".txt" or ".log" => "text/plain",
        ".md" => "text/markdown", ".csv" => "text/csv", ".json" => "application/json", ".zip" => "application/zip",
        ".doc" => "application/msword", ".docx" => "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
        ".xlsx" => "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
        ".pptx" => "application/vnd.openxmlformats-officedocument.presentationml.presentation",
        ".mp4" => "video/mp4", ".mov" => "video/quicktime", ".webm" => "video/webm",
        ".mp3" => "audio/mpeg", ".wav" => "audio/wav", ".m4a" => "audio/mp4", ".ogg" => "audio/ogg",
        _ => "application/octet-stream",
    };
}
