using System.Reflection;

namespace BravaNex
{
    public static class LauncherSelfUpdate
    {
        /// <summary>
        /// Verze launcheru z jeho sestavení (&lt;Version&gt; v BravaNex.csproj) jako major.minor.build.
        /// </summary>
        public static string GetDisplayVersion()
        {
            var v = Assembly.GetExecutingAssembly().GetName().Version;
            return v == null ? "0.0.0" : $"{v.Major}.{v.Minor}.{v.Build}";
        }
    }
}
