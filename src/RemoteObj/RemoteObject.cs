/*
 * Remotable object whose UploadImgGallery passes each request string to the uploadFile
 * subscribers; with no subscriber the call does nothing.
 */
using System;

namespace RemoteObj
{
    public class RemoteObject : MarshalByRefObject, IRemoteObject
    {
        public event Action<string> uploadFile;

        /// <summary>
        /// 租约永不过期（Mono不把LeaseTime为零当作无限期）
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }

        public void UploadImgGallery(string uploadInfo) 
        {
            if (uploadFile != null)
            {
                uploadFile(uploadInfo);
            }                    
        }
    }
}
