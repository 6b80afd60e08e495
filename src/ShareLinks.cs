namespace LedMirror;

/// <summary>Os links que a tela de compartilhamento gera são sempre o caminho de uma foto
/// deste dispositivo, dito pelo backend. Aceitamos só esse formato — nada sai do host
/// confiável.</summary>
public static class ShareLinks {
    /// <summary>A URL para abrir, ou null: `/a/` ou `/p/` mais sessenta e quatro hex em
    /// minúsculas. O host é fixo; um caminho estranho nunca chega ao navegador.</summary>
    public static string Url(string? path) =>
        path is { Length: 67 } && path[0] == '/' && path[2] == '/'
         && (path[1] is 'a' or 'p')
         && path[3..].All(c => c is (>= 'a' and <= 'f') or (>= '0' and <= '9'))
            ? "https://share.example" + path
            : null;
}
