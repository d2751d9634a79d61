/*
 * Pairs a System.Version with a beta flag and prints it with a " BETA" or " Stable" suffix.
 * Equality and ordering use only the Version part, so a beta and a stable with the same numbers
 * count as equal.
 */
using System;
using System.Security.Cryptography;

namespace SolreRen.AutomaticUpdateSystems
{
    public class ExVersion
    {
        private Version gVersion;
        private bool gIsBeta;

        public ExVersion(Version Version, bool IsBeta)
        {
            gVersion = Version;
            gIsBeta = IsBeta;
        }

        public ExVersion(string Version, bool IsBeta)
        {
            // Parsed by System.Version: "1.2.3" gives 1.2.3, while a string with fewer than two
            // parts or a non-numeric part throws here.
            gVersion = new Version(Version);
            gIsBeta = IsBeta;
        }

        public Version Version
        {
            get
            {
                return gVersion;
            }
        }

        public bool IsBeta
        {
            get
            {
                return gIsBeta;
            }
        }

        /// <summary>
        /// For example, version 2.1 with IsBeta true gives "2.1 BETA".
        /// </summary>
        public override string ToString()
        {
            if (gIsBeta == true)
            {
                return gVersion.ToString() + " BETA";
            }
            else
            {
                return gVersion.ToString() + " Stable";
            }
        }

        public override int GetHashCode()
        {
            throw new Exception("GetHashCode() is not added");
        }

        /// <summary>
        /// Like the == operator, this ignores IsBeta, and obj is cast straight to ExVersion.
        /// </summary>
        public override bool Equals(Object obj)
        {
            ExVersion v0 = this;
            ExVersion v1 = (ExVersion)obj;

            // Version's own == compares the components, so two separately built 1.0 objects match.
            if (v0.Version == v1.Version)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        // The compare operators only look at the Version, the beta flag is ignored
        #region Compare functions
        public static bool operator ==(ExVersion V1, ExVersion V2)
        {
            // A null is equal only to another null.
            if (ReferenceEquals(V1, null) || ReferenceEquals(V2, null))
                return ReferenceEquals(V1, V2);
            if (V1.Version == V2.Version)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// The exact inverse of ==, including the null handling.
        /// </summary>
        public static bool operator !=(ExVersion V1, ExVersion V2)
        {
            if (ReferenceEquals(V1, null) || ReferenceEquals(V2, null))
                return !ReferenceEquals(V1, V2);
            if (V1.Version == V2.Version)
            {
                return false;
            }
            else
            {
                return true;
            }
        }

        /// <summary>
        /// Components are compared from left to right, so 1.10 &gt; 1.9. An unset component ranks
        /// below zero, so 1.2 &lt; 1.2.0.
        /// </summary>
        public static bool operator >(ExVersion V1, ExVersion V2)
        {
            if (V1.Version > V2.Version)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// The &gt;=, &lt;= and &lt; operators follow the same Version comparison and also ignore
        /// IsBeta.
        /// </summary>
        public static bool operator >=(ExVersion V1, ExVersion V2)
        {
            if (V1.Version >= V2.Version)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        public static bool operator <=(ExVersion V1, ExVersion V2)
        {
            if (V1.Version <= V2.Version)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        public static bool operator <(ExVersion V1, ExVersion V2)
        {
            if (V1.Version < V2.Version)
            {
                return true;
            }
            else
            {
                return false;
            }
        }
        #endregion
    }
}
