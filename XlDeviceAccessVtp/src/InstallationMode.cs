/*
 * Chooses whether an installed VTP application is kept, updated when older, or always reinstalled.
 */
namespace XlDeviceAccess.Vtp
{
    public enum InstallationMode
    {
        UseExisting = 0,

        Update = 1,

        Force = 2
    }
}
