namespace BelraRio.Utilities
{
    using System.Globalization;
    using System.Resources;

    /// <summary>
    /// The string resources of SR.resx, looked up by key.
    /// </summary>
    internal static class SR
    {
        private static readonly ResourceManager resources = new ResourceManager("BelraRio.Media.Utilities.SR", typeof(SR).Assembly);

        public static string Get(string key, params object[] args)
        {
            return string.Format(CultureInfo.CurrentCulture, resources.GetString(key, CultureInfo.CurrentUICulture), args);
        }
    }
}
