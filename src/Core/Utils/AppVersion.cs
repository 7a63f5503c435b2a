namespace Core.Utils
{
    public static class AppVersion
    {
        /// <summary>
        /// True when version is older than other, comparing dot-separated numbers in turn; missing
        /// or unreadable parts count as 0, so "1.2.9" precedes "1.3" and "1.3.0.1" does not.
        /// </summary>
        public static bool PrecedesVersion(string version, string other)
        {
            string[] a = version.Split('.');
            string[] b = other.Split('.');

            for (int i = 0; i < a.Length || i < b.Length; i++)
            {
                int partA = 0, partB = 0;
                if (i < a.Length) int.TryParse(a[i], out partA);
                if (i < b.Length) int.TryParse(b[i], out partB);

                if (partA != partB)
                {
                    return partA < partB;
                }
            }

            return false;
        }
    }
}
