namespace LedMirror;

// PLACEHOLDER so the build passes; the EventEditor helper replaces this whole file.
public sealed class EventEditor : Form
{
    public EventEditor(CloudClient api, EventRecord record) { }
}
