// A small replacement for the OpenScripts2 mod library: a pose snapshot of a transform and the
// extension that moves a transform onto it, written from the attachment's calls.
using UnityEngine;

namespace OpenScripts2
{
    public class TransformProxy
    {
        public Vector3 position;
        public Quaternion rotation;

        /// <summary>
        /// Holds the transform's world pose as it is now. The attachment always passes true for the
        /// flag; this replacement takes the world pose whatever it is.
        /// </summary>
        public TransformProxy(Transform transform, bool flag)
        {
            position = transform.position;
            rotation = transform.rotation;
        }
    }

    public static class TransformProxyExtensions
    {
        public static void GoToTransformProxy(this Transform transform, TransformProxy proxy)
        {
            transform.position = proxy.position;
            transform.rotation = proxy.rotation;
        }
    }
}
