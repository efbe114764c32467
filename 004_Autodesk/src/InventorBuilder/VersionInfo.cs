namespace Autodesk.InventorBuilder
{
    static class VersionInfo
    {
        /// <summary>
        /// Four dot-separated numeric parts in one string.
        /// </summary>
        public const string AssemblyVersion = "24.40.39600.0000";
        public const string CopyRightFrom1996 = "Copyright © 1996–2019 Autodesk, Inc.";
        public const string CopyRightFrom1997 = "Copyright © 1997–2019 Autodesk, Inc.";
        public const string CopyRightFrom1998 = "Copyright © 1998–2019 Autodesk, Inc.";
        public const string CopyRightFrom1999 = "Copyright © 1999–2019 Autodesk, Inc.";

        public const string CopyRightFrom2000 = "Copyright © 2000–2019 Autodesk, Inc.";
        public const string CopyRightFrom2001 = "Copyright © 2001–2019 Autodesk, Inc.";
        public const string CopyRightFrom2002 = "Copyright © 2002–2019 Autodesk, Inc.";
        public const string CopyRightFrom2003 = "Copyright © 2003–2019 Autodesk, Inc.";
        public const string CopyRightFrom2004 = "Copyright © 2004–2019 Autodesk, Inc.";
        public const string CopyRightFrom2005 = "Copyright © 2005–2019 Autodesk, Inc.";
        public const string CopyRightFrom2006 = "Copyright © 2006–2019 Autodesk, Inc.";
        public const string CopyRightFrom2007 = "Copyright © 2007–2019 Autodesk, Inc.";
        public const string CopyRightFrom2008 = "Copyright © 2008–2019 Autodesk, Inc.";
        public const string CopyRightFrom2009 = "Copyright © 2009–2019 Autodesk, Inc.";

        public const string CopyRightFrom2010 = "Copyright © 2010–2019 Autodesk, Inc.";
        public const string CopyRightFrom2011 = "Copyright © 2011–2019 Autodesk, Inc.";
        /// <summary>
        /// From 2012 on, the range is joined by a plain hyphen rather than the en dash used for the
        /// earlier years. Text that compares these strings must allow for both characters.
        /// </summary>
        public const string CopyRightFrom2012 = "Copyright © 2012-2019 Autodesk, Inc.";
        public const string CopyRightFrom2013 = "Copyright © 2013-2019 Autodesk, Inc.";
        public const string CopyRightFrom2014 = "Copyright © 2014-2019 Autodesk, Inc.";
        public const string CopyRightFrom2015 = "Copyright © 2015-2019 Autodesk, Inc.";
        public const string CopyRightFrom2016 = "Copyright © 2016-2019 Autodesk, Inc.";
        public const string CopyRightFrom2017 = "Copyright © 2017-2019 Autodesk, Inc.";
        public const string CopyRightFrom2018 = "Copyright © 2018-2019 Autodesk, Inc.";

        /// <summary>
        /// The start and end years are the same here, so it shows a single year instead of a range.
        /// </summary>
        public const string CopyRightFrom2019 = "Copyright © 2019 Autodesk, Inc.";
    }
}
