namespace Autodesk.InventorBuilder
{
    /// <summary>
    /// Version constants for use throughout Inventor C# dlls, by default to
    /// generate AssemblyInfo.cs properties.
    /// </summary>
    static class VersionInfo
    {
        /// <summary>
        /// The value has four dot-separated numeric parts, the form AssemblyVersionAttribute
        /// accepts; each part must stay below 65535 or the attribute is rejected at compile time.
        /// </summary>
        public const string AssemblyVersion = "20.2.23600.0000";

        /// <summary>
        /// The suffix of each name is the first year in its notice, and every notice shares the
        /// same end year.
        /// </summary>
        public const string CopyRightFrom1996 = "Copyright © 1996–2015 Example Corp.";
        public const string CopyRightFrom1997 = "Copyright © 1997–2015 Example Corp.";
        public const string CopyRightFrom1998 = "Copyright © 1998–2015 Example Corp.";
        public const string CopyRightFrom1999 = "Copyright © 1999–2015 Example Corp.";
        public const string CopyRightFrom2000 = "Copyright © 2000–2015 Example Corp.";
        public const string CopyRightFrom2001 = "Copyright © 2001–2015 Example Corp.";
        public const string CopyRightFrom2002 = "Copyright © 2002–2015 Example Corp.";
        public const string CopyRightFrom2003 = "Copyright © 2003–2015 Example Corp.";
        public const string CopyRightFrom2004 = "Copyright © 2004–2015 Example Corp.";
        public const string CopyRightFrom2005 = "Copyright © 2005–2015 Example Corp.";
        public const string CopyRightFrom2006 = "Copyright © 2006–2015 Example Corp.";
        public const string CopyRightFrom2007 = "Copyright © 2007–2015 Example Corp.";
        public const string CopyRightFrom2008 = "Copyright © 2008–2015 Example Corp.";
        public const string CopyRightFrom2009 = "Copyright © 2009–2015 Example Corp.";
        public const string CopyRightFrom2010 = "Copyright © 2010–2015 Example Corp.";
        public const string CopyRightFrom2011 = "Copyright © 2011–2015 Example Corp.";
        public const string CopyRightFrom2012 = "Copyright © 2012-2015 Example Corp.";
        public const string CopyRightFrom2013 = "Copyright © 2013-2015 Example Corp.";
        public const string CopyRightFrom2014 = "Copyright © 2014-2015 Example Corp.";
        /// <summary>
        /// Here the start and end years are the same, so the notice carries a single year instead
        /// of a range.
        /// </summary>
        public const string CopyRightFrom2015 = "Copyright © 2015 Example Corp.";
    }
}
