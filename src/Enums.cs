namespace LanmeLio.BtBattery
{
    /// <summary>Which battery alert is raised.</summary>
    internal enum AlertKind
    {
        Low,
        Critical,
        Full,
    }

    /// <summary>
    /// Roughly, what kind of gear this is.
    /// </summary>
    internal enum DeviceKind
    {
        /// <summary>
        /// Other is 0, so an unset DeviceKind means Other.
        /// </summary>
        Other,
        Headphones,
        Earbuds,
        Headset,
        Speaker,
        Mouse,
        Keyboard,
        Controller,
        Pen,
        Phone,
        Watch,
        Remote,
    }

    /// <summary>
    /// The state of starting with Windows.
    /// </summary>
    internal enum StartupState
    {
        /// <summary>
        /// Off is 0, so an unset StartupState means Off.
        /// </summary>
        Off,
        On,
        DisabledByUser,
        DisabledByPolicy,
        EnabledByPolicy,
        Unavailable,
        Error,
    }

    /// <summary>How a device's battery was obtained; None is no reading this scan.</summary>
    internal enum LevelSource
    {
        /// <summary>
        /// None is 0, so an unset LevelSource already means no reading this scan.
        /// </summary>
        None,
        Windows,
        Gatt,
        GattCached,
        Demo,
    }

    /// <summary>How the tray icon looks.</summary>
    internal enum TrayLook
    {
        Good,
        Warn,
        Critical,
        Stale,
        NoData,
    }
}
