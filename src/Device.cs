/*
 * Enums shared by the helpers; NotebookShape values are cast straight from a BIOS byte.
 */
namespace MIRIVO.Cross.CommonLib.Device
{
    public enum ShutterDoorStatus
    {
        Opened,
        Closed
    }

    public enum Platform
    {
    }
}

namespace MIRIVO.Cross.SystemControl.Edna
{
    public enum NotebookShape
    {
        Unknown
    }
}
