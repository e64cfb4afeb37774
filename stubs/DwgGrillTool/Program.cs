// Stand-in for the drawing tool DwgGrillTool, the host that can't be had here: it holds the config
// that ImageGalleryUpload reads, and hands each line of its standard input to ImageGalleryUpload
// over IPC as an upload request, until its input ends.
using System;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using RemoteObj;

namespace DwgGrillTool
{
    class Program
    {
        static void Main(string[] args)
        {
            ChannelServices.RegisterChannel(new IpcClientChannel(), Type.GetType("Mono.Runtime") == null);
            IRemoteObject remoteObj = (IRemoteObject)Activator.GetObject(typeof(IRemoteObject), "ipc://channelImgGallery/ImgGalleryRemoteObject.rem");
            string uploadInfo;
            while ((uploadInfo = Console.ReadLine()) != null)
            {
                remoteObj.UploadImgGallery(uploadInfo);
            }
        }
    }
}
