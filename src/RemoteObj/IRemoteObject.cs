/*
 * Contract a client uses to hand one upload request string to the uploader process.
 */
namespace RemoteObj
{
    public interface IRemoteObject
    {
        void UploadImgGallery(string uploadInfo);
    }
}
