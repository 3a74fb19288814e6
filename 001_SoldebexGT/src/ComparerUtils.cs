namespace Soldebex.GT
{
	using System;
    using System.Collections;
	using System.Collections.Generic;

    /// <summary>
    /// Provides utilities to compare database tables according to a key column (key is one or many columns
    /// to uniquely identify each row).
    /// </summary>
    public sealed partial class ComparerUtils
    {
        public partial class KeyArrayComparer<T>: IEqualityComparer<T[]>
        {
            /// <summary>
            /// Deux arrays sont égaux s'ils ont la même longueur et les mêmes éléments au même rang.
            /// Null et DBNull sont une même absence de valeur.
            /// </summary>
            public virtual bool Equals(T[] x, T[] y)
            {
                if (ReferenceEquals(x, y))
                    return true;
                if (x == null || y == null || x.Length != y.Length)
                    return false;
                for (int i = 0; i < x.Length; i++)
                {
                    object lX = x[i], lY = y[i];
                    bool lXEmpty = lX == null || Convert.IsDBNull(lX), lYEmpty = lY == null || Convert.IsDBNull(lY);
                    if (lXEmpty || lYEmpty)
                    {
                        if (lXEmpty != lYEmpty)
                            return false;
                    }
                    else if (!lX.Equals(lY))
                        return false;
                }
                return true;
            }

            /// <summary>
            /// Calcule un hash en additionant les hash de chaque élément de l'array
            /// Les valeurs nulles et DBNulls sont ignorées.
            /// </summary>
            public virtual int GetHashCode(T[] obj)
            {
                // Summing makes the hash ignore order, so {1,2} and {2,1} hash the same; equality
                // still decides the match.
                if (obj == null)
                    return 0;
                int hash = 0;
                foreach (T field in obj)
                {
                    object lField = field;
                    // Skipping null and DBNull makes a key with a null give the same hash as one
                    // without that field.
                    if (lField == null || Convert.IsDBNull(lField))
                        continue;
                    // The sum can overflow; this is allowed unless the build checks for overflow,
                    // in which case it throws.
                    hash += lField.GetHashCode();
                }
                return hash;
            }
        }

        /// <summary>
        /// Shared instances; the comparer has no fields, so sharing it keeps no state between uses.
        /// </summary>
        public static readonly KeyArrayComparer<object> ObjectArrayComparer = new KeyArrayComparer<object>();

        public static readonly KeyArrayComparer<string> StringArrayComparer = new KeyArrayComparer<string>();
    }
}
