namespace RaldeNo.Properties
{
    using System.Drawing;

    /// <summary>
    /// The window's images, embedded in the assembly from the PNG files beside this file.
    /// </summary>
    internal static class Resources
    {
        private static Bitmap _addButtonImage;
        private static Bitmap _deleteButtonImage;

        internal static Bitmap AddButton_Image
        {
            get { return _addButtonImage ?? (_addButtonImage = Load("AddButton_Image.png")); }
        }

        internal static Bitmap DeleteButton_Image
        {
            get { return _deleteButtonImage ?? (_deleteButtonImage = Load("DeleteButton_Image.png")); }
        }

        private static Bitmap Load(string name)
        {
            return new Bitmap(typeof(Resources).Assembly.GetManifestResourceStream("RaldeNo.Properties." + name));
        }
    }
}
