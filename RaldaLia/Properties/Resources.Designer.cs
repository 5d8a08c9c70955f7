namespace RaldaLia.Properties
{
    using System;

    /// <summary>
    /// Strongly typed access to Resources.resx: the debug list's clear button image and the
    /// default contact picture.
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
                    resourceMan = new global::System.Resources.ResourceManager("RaldaLia.Properties.Resources", typeof(Resources).Assembly);
                }
                return resourceMan;
            }
        }

        internal static global::System.Globalization.CultureInfo Culture
        {
            get { return resourceCulture; }
            set { resourceCulture = value; }
        }

        internal static global::System.Drawing.Bitmap Delphi_7_16__5
        {
            get
            {
                object obj = ResourceManager.GetObject("Delphi_7_16__5", resourceCulture);
                return ((global::System.Drawing.Bitmap)(obj));
            }
        }

        internal static global::System.Drawing.Bitmap default_avatar
        {
            get
            {
                object obj = ResourceManager.GetObject("default_avatar", resourceCulture);
                return ((global::System.Drawing.Bitmap)(obj));
            }
        }
    }
}
