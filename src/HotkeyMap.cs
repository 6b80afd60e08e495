namespace LedMirror;

/// <summary>
/// Conflict walks these values in declaration order, so the first clash found is the one reported.
/// </summary>
public enum Shortcut { Shot, Back, Print, Gallery }

/// <summary>Os atalhos que o dono reprograma, com suas regras de conflito: duas ações
/// só podem dividir uma tecla quando são tirar foto e voltar ao espelho (o espaço faz
/// as duas).</summary>
public static class Shortcuts {
    /// <summary>VK_ESCAPE: sempre abre as configurações, por si só.</summary>
    public const int Escape = 0x1B;

    /// <summary>
    /// The default arm labels Gallery and any value outside the enum.
    /// </summary>
    public static string Label(Shortcut shortcut) => shortcut switch {
        Shortcut.Shot => "Tirar foto",
        Shortcut.Back => "Voltar ao espelho",
        Shortcut.Print => "Imprimir",
        _ => "Abrir galeria",
    };

    /// <summary>Por que esta tecla não pode virar o atalho de <paramref name="target"/>;
    /// null quando pode.</summary>
    public static string Conflict(Func<Shortcut, int> keyOf, Shortcut target, int key) {
        // Escape and the arrow keys are refused before the sharing check, so not even Shot or Back
        // may take them.
        if (key == Escape) return "Esc fica reservado para as configurações.";
        // 0x25–0x28 are the left, up, right and down arrow codes.
        if (key is >= 0x25 and <= 0x28) return "As setas ficam para passar fotos e escolher cópias.";
        // The target's own key is skipped, so assigning it the key it already has passes. Shot and
        // Back may hold the same key.
        foreach (var other in Enum.GetValues<Shortcut>())
            if (other != target && keyOf(other) == key && !Shared(target, other))
                return $"Essa tecla já é o atalho de \"{Label(other)}\".";
        return null;
    }

    /// <summary>As duas ações que podem dividir uma tecla: tirar a foto e voltar ao
    /// espelho.</summary>
    private static bool Shared(Shortcut a, Shortcut b) =>
        a == Shortcut.Shot && b == Shortcut.Back
     || a == Shortcut.Back && b == Shortcut.Shot;

    /// <summary>Nome de leitura de um código de tecla virtual (VK_).</summary>
    public static string KeyName(int key) => key switch {
        >= 0x30 and <= 0x39 or >= 0x41 and <= 0x5A => ((char)key).ToString(), // dígitos e letras
        >= 0x60 and <= 0x69 => "Num " + (key - 0x60),
        >= 0x70 and <= 0x87 => "F" + (key - 0x6F),
        0x20 => "Espaço",
        0x0D => "Enter",
        0x08 => "Backspace",
        0x09 => "Tab",
        0x2E => "Delete",
        _ => "Tecla " + key,
    };

    /// <summary>O que vem de fábrica: espaço tira a foto e volta ao espelho; P imprime,
    /// G abre a galeria.</summary>
    public static readonly IReadOnlyDictionary<Shortcut, int> Defaults = new Dictionary<Shortcut, int> {
        [Shortcut.Shot] = 0x20,
        [Shortcut.Back] = 0x20,
        [Shortcut.Print] = 0x50, // P
        [Shortcut.Gallery] = 0x47, // G
    };
}
