using System;

namespace Quadania.Common
{
    public static class Globals
    {
        /// <summary>Marks a date that is not set (see TaskData: 1970-01-01).</summary>
        public static readonly DateTime EmptyDate = new DateTime(1970, 1, 1);

        /// <summary>Marks a date with no end (see TaskData: 2051-01-01).</summary>
        public static readonly DateTime MaxDate = new DateTime(2051, 1, 1);

        public static readonly string Newline = Environment.NewLine;
    }
}
