using System;
using System.Web.Optimization;

namespace ValleVex.Web.Optimization
{
    /// <summary>
    /// Bundle base that adds files in batches and sets a transform by type.
    /// </summary>
    public class CustomBundle : Bundle
    {
        public CustomBundle(string virtualPath)
            : base(virtualPath)
        {
        }

        public void AddFiles(params string[] files)
        {
            foreach (var file in files)
            {
                // The true argument makes a file that does not exist throw as it is added.
                AddFile(file, true);
            }
        }

        public void SetTransform<T>() where T : IBundleTransform
        {
            // T must have a public parameterless constructor, or Activator throws
            // MissingMethodException.
            Transform = (T)Activator.CreateInstance(typeof(T));
        }
    }
}
