/*
 * Produces a RAM-backed copy of a loaded image by taking the IRFileExObject behind the image's
 * File property and calling its SaveAsRAMFile. Clone and LoadFromClone both follow these steps
 * through their private helpers. Each returns null when the source is null or when its File is any
 * other type.
 */
namespace Selmetra.Thermography.IRAccess
{
    public class IRCloneObject : IImageCloning
    {
        public IRCloneObject()
        {
        }
        public virtual IRLoadable Clone(IRLoadable src)
        {
            return ClonePrivate(src);
        }
        public virtual IRLoadable LoadFromClone(IRLoadable src)
        {
            return LoadFromClonePrivate(src);
        }

        private IRLoadable ClonePrivate(IRLoadable src)
        {
            IRLoadable retVal = null;

            if (src != null)
            {
                IRFileExObject fo = src.File as IRFileExObject;
                if (fo != null)
                    retVal = fo.SaveAsRAMFile();
            }
            return retVal;
        }

        private IRLoadable LoadFromClonePrivate(IRLoadable src)
        {
            IRLoadable retVal = null;

            if (src != null)
            {
                IRFileExObject fo = src.File as IRFileExObject;
                if (fo != null)
                    retVal = fo.SaveAsRAMFile();
            }

            return retVal;
        }
    }
}
