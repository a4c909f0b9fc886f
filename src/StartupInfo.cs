namespace LanmeLio.BtBattery
{
    // The state of starting with Windows, as read from the system.
    internal sealed class StartupInfo
    {
        public StartupState State { get; set; }
        public bool Packaged { get; set; }
        public string Detail { get; set; }

        /// <summary>
        /// A policy-enabled startup counts as on, but CanToggle leaves it out.
        /// </summary>
        public bool IsOn
        {
            get { return State == StartupState.On || State == StartupState.EnabledByPolicy; }
        }

        public bool CanToggle
        {
            get { return State == StartupState.On || State == StartupState.Off || State == StartupState.Error; }
        }
    }
}
