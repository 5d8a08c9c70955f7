namespace BrataTor.Properties
{
    using System;

    /// <summary>
    /// Strongly typed access to Resources.resx: the icon font and the tray icon.
    /// </summary>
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
                    resourceMan = new global::System.Resources.ResourceManager("BrataTor.Properties.Resources", typeof(Resources).Assembly);
                }
                return resourceMan;
            }
        }

        internal static global::System.Globalization.CultureInfo Culture
        {
            get { return resourceCulture; }
            set { resourceCulture = value; }
        }

        /// <summary>
        /// The icon font (TrueType) that Program.Main loads into its PrivateFontCollection.
        /// </summary>
        internal static byte[] talrira_icons
        {
            get
            {
                object obj = ResourceManager.GetObject("talrira_icons", resourceCulture);
                return ((byte[])(obj));
            }
        }

        /// <summary>
        /// The tray icon.
        /// </summary>
        internal static global::System.Drawing.Icon datev
        {
            get
            {
                object obj = ResourceManager.GetObject("datev", resourceCulture);
                return ((global::System.Drawing.Icon)(obj));
            }
        }
    }
}
