/*
 * A key made of a system name and a type name, used to group endpoints; two instances are equal
 * only when both strings match under ordinary case-sensitive string comparison.
 */
using System;

namespace TELTATRA.BusinessCore.Helpers {
    public class Category : IEquatable<Category> {
        public string System { get; private set; }
        public string Type { get; private set; }

        public Category(string system, string type) {
            System = system;
            Type = type;
        }

        public bool Equals(Category other) {
            return other != null && System == other.System && Type == other.Type;
        }

        public override bool Equals(object obj) {
            if (obj == null) { return false; }

            var systemCategory = obj as Category;
            return systemCategory != null && Equals(systemCategory);
        }

        public override int GetHashCode() {
            // Equal categories always hash alike, but ("ab","c") and ("a","bc") share a hash while
            // staying unequal.
            return (System + Type).GetHashCode();
        }
    }
}
