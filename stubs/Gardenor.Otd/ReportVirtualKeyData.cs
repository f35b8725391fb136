// Stand-in for the Gardenor.Otd device library, which cannot be had here: one key report.
namespace Gardenor.Otd
{
    public class ReportVirtualKeyData
    {
        public byte KeyValue { get; set; }

        public byte KeyStatus { get; set; }
    }
}
