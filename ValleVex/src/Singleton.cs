using System;
using System.Globalization;
using System.Reflection;

namespace ValleVex
{
    /// <summary>
    /// Generic singleton base type
    /// </summary>
    public abstract class Singleton<T> where T : class
    {
        /// <summary>
        /// Protected constructor.
        /// </summary>
        protected Singleton()
        {
        }

        /// <summary>
        /// Singleton factory type.
        /// </summary>
        private class SingletonFactory
        {
            #region Fields

            /// <summary>
            /// Backing field so only one instance is ever created.
            /// </summary>
            internal static readonly T Instance = GetInstance();

            #endregion

            #region Initialisation

            /// <summary>
            /// Static constructor. It is required to initialise the singleton.
            /// </summary>
            static SingletonFactory()
            {
            }

            /// <summary>
            /// Private constructor to stop others.
            /// </summary>
            private SingletonFactory()
            {
            }

            /// <summary>
            /// Gets the instance.
            /// </summary>
            /// <returns>The instance.</returns>
            private static T GetInstance()
            {
                // Get the type.
                Type t = typeof(T);

                // Reflection is needed because T's constructor is nonpublic, so new T() cannot be
                // written here; only a parameterless nonpublic instance constructor matches these
                // binding flags.
                try
                {
                    // Attempt to create an instance of the type using a nonpublic constructor that takes no parameters.
                    return (T)t.InvokeMember(
                        t.Name,
                        BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.CreateInstance,
                        null,
                        null,
                        null,
                        CultureInfo.InvariantCulture);
                }
                catch (MissingMethodException ex)
                {
                    // A T with only a public constructor also fails here, since
                    // BindingFlags.NonPublic excludes public constructors.
                    throw new TypeLoadException(string.Format(CultureInfo.CurrentCulture, "Type '{0}' must have a private constructor to be used as a Singleton.", t.FullName), ex);
                }
            }

            #endregion
        }

        #region Properties

        /// <summary>
        /// Gets the instance of the singleton.
        /// </summary>
        public static T Instance
        {
            // The nested factory class defers creation until the first read of Instance, and the
            // CLR runs its static initialiser once, so concurrent first calls still produce one
            // instance.
            get
            {
                // If GetInstance throws, the type initialiser fails and every later access throws
                // TypeInitializationException rather than retrying.
                return SingletonFactory.Instance;
            }
        }

        #endregion
    }
}
