namespace LedMirror;

/// <summary>
/// A forma de um slot como <b>razão L/A</b> entre os lados do cartão.
/// </summary>
public static class SlotShape {
    /// <summary>Mantém a razão entre 0,3 e 3,5; um valor inválido vira 16:9.</summary>
    public static double Clamp(double aspect) =>
        double.IsFinite(aspect) && aspect > 0
            ? Math.Clamp(aspect, 0.3, 3.5)
            : 16.0 / 9;

    /// <summary>LARGURA fixa (entre 0,01 e 1), ALTURA pela razão.</summary>
    public static (double width, double height) FromWidth(double size, double aspect) {
        size = Math.Clamp(size, 0.01, 1.0);
        // Size 0.5 with aspect 2 gives (0.5, 0.25). The aspect is clamped first, so height stays
        // within size/3.5 to size/0.3.
        return (size, size / Clamp(aspect));
    }

    /// <summary>ALTURA dada, LARGURA pela razão; a largura passa pelos mesmos limites
    /// de <see cref="FromWidth"/>.</summary>
    public static (double width, double height) FromHeight(double height, double aspect) =>
        FromWidth(height * Clamp(aspect), aspect);

    /// <summary>A razão da foto para salvar, ou null quando ela já bate com a salva
    /// (dentro da margem que evita regravar a configuração a cada pré-visualização aberta).</summary>
    public static double? Remember(double saved, int width, int height) {
        if (width <= 0 || height <= 0) return null;
        var photo = Clamp((double)width / height);
        // A 1920×1080 photo gives 1.7778, against a saved 1.78. The difference of 0.0022 returns
        // null.
        return Math.Abs(photo - saved) > 0.01 ? photo : null;
    }
}
