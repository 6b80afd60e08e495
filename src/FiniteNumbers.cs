namespace LedMirror;

/// <summary>
/// double.IsFinite and float.IsFinite, which net48 lacks.
/// </summary>
static class FiniteNumbers
{
    extension(double)
    {
        public static bool IsFinite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
    }

    extension(float)
    {
        public static bool IsFinite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
    }
}
