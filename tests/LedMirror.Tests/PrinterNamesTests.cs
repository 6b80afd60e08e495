/*
 * PrinterNames.IsVirtual tells print-to-file, note, fax and PDF queues from real printers by name
 * alone, ignoring letter case.
 */
namespace LedMirror.Tests;

public class PrinterNamesTests
{
    [Theory]
    [InlineData("Microsoft Print to PDF", true)]
    [InlineData("microsoft xps document writer", true)]
    [InlineData("OneNote (Desktop)", true)]
    [InlineData("HP LaserJet Fax", true)]
    [InlineData("doPDF 11", true)]
    [InlineData("Canon SELPHY CP1500", false)]
    [InlineData("DNP DS620", false)]
    public void VirtualPrintersAreKnownByName(string name, bool isVirtual) => Assert.Equal(isVirtual, PrinterNames.IsVirtual(name));
}
