namespace PcToPhoneWindow.Properties
{
    using System;

    /// <summary>
    /// Strongly typed access to Resources.resx: the two cursors of the phone window's title bar.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class Resources
    {
        private static global::System.Resources.ResourceManager resourceMan;

        private static global::System.Globalization.CultureInfo resourceCulture;

        internal Resources()
        {
        }

        internal static global::System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if (object.ReferenceEquals(resourceMan, null))
                {
                    resourceMan = new global::System.Resources.ResourceManager("PcToPhoneWindow.Properties.Resources", typeof(Resources).Assembly);
                }
                return resourceMan;
            }
        }

        internal static global::System.Globalization.CultureInfo Culture
        {
            get { return resourceCulture; }
            set { resourceCulture = value; }
        }

        /// <summary>Open hand cursor (.cur).</summary>
        internal static byte[] hand_grab
        {
            get { return (byte[])ResourceManager.GetObject("hand_grab", resourceCulture); }
        }

        /// <summary>Closed hand cursor (.cur), shown while the window is dragged.</summary>
        internal static byte[] hand_grabbing
        {
            get { return (byte[])ResourceManager.GetObject("hand_grabbing", resourceCulture); }
        }
    }
}
