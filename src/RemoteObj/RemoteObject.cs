using System;

namespace RemoteObj
{
    public class RemoteObject : MarshalByRefObject, IRemoteObject
    {
        public event Action<string> uploadFile;
        public void UploadImgGallery(string uploadInfo) 
        {
            if (uploadFile != null)
            {
                uploadFile(uploadInfo);
            }                    
        }
    }
}
