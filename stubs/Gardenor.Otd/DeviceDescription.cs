// Stand-in for the Gardenor.Otd device library, which cannot be had here: one connected device.
namespace Gardenor.Otd
{
    public class DeviceDescription
    {
        public string SN { get; set; }
    }
}
