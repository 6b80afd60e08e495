namespace LedMirror;

/// <summary>Área lógica em qual o cliente está navegando.</summary>
public enum GuestPage { Home, Layouts, Camera, Capturing, Result }

/// <summary>
/// O fluxo do cliente como estado puro: cada transição devolve se houve mudança.
/// </summary>
public sealed class GuestFlow {
    /// <summary>
    /// Every guest session starts and ends here; Done returns to Home.
    /// </summary>
    public GuestPage Page { get; private set; } = GuestPage.Home;
    public int LayoutIndex { get; private set; }

    public bool Start() {
        if (Page != GuestPage.Home) return false;
        Page = GuestPage.Layouts;
        return true;
    }

    public bool SelectLayout(int index, int count) {
        // A count of zero rejects every index, so the flow stays on Layouts.
        if (Page != GuestPage.Layouts || index < 0 || index >= count) return false;
        LayoutIndex = index;
        Page = GuestPage.Camera;
        return true;
    }
    public bool BeginCapture() {
        if (Page != GuestPage.Camera) return false;
        Page = GuestPage.Capturing;
        return true;
    }
    /// <summary>Sessão concluída com sucesso: mostra a foto ao cliente.</summary>
    public bool FinishCapture() {
        if (Page != GuestPage.Capturing) return false;
        Page = GuestPage.Result;
        return true;
    }
    /// <summary>Falha na captura: volta à câmera em vez de
    /// congelar a tela no carregamento.</summary>
    public bool FailCapture() {
        if (Page != GuestPage.Capturing) return false;
        Page = GuestPage.Camera;
        return true;
    }
    /// <summary>
    /// Each assignment compared with its own value is always true. Home and Capturing return false,
    /// so a capture can only end through FinishCapture or FailCapture.
    /// </summary>
    public bool Back() => Page switch {
        GuestPage.Layouts => (Page = GuestPage.Home) == GuestPage.Home,
        GuestPage.Camera => (Page = GuestPage.Layouts) == GuestPage.Layouts,
        GuestPage.Result => (Page = GuestPage.Camera) == GuestPage.Camera,
        _ => false,
    };
    /// <summary>
    /// LayoutIndex is kept, so the next guest's Layouts page still holds the last choice.
    /// </summary>
    public bool Done() {
        if (Page != GuestPage.Result) return false;
        Page = GuestPage.Home;
        return true;
    }
}
