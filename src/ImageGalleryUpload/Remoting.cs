/*
 * Publishes one RemoteObject over a named IPC channel so other local processes can call
 * UploadImgGallery and reach the handler Program subscribes. Start must run once before RemoteObj
 * is used.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Remoting.Channels.Ipc;
using System.Runtime.Remoting.Channels;
using System.Collections;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Lifetime;
using RemoteObj;

namespace ImageGalleryUpload
{
    public class Remoting
    {
        public static RemoteObject RemoteObj = null;

        public static void Start()
        {
            // Zero makes default leases never expire on .NET.
            LifetimeServices.LeaseTime = TimeSpan.Zero;

            BinaryServerFormatterSinkProvider serverProvider = new BinaryServerFormatterSinkProvider();
            BinaryClientFormatterSinkProvider clientProvider = new BinaryClientFormatterSinkProvider();

            // Low limits server-side deserialization to basic types, which covers the string
            // argument.
            serverProvider.TypeFilterLevel = System.Runtime.Serialization.Formatters.TypeFilterLevel.Low;

            IDictionary props = new Hashtable();
            props["portName"] = "channelImgGallery";

            IpcChannel channel = new IpcChannel(props, clientProvider, serverProvider);

            // Channel security is requested except on Mono, detected by whether the Mono.Runtime
            // type exists.
            ChannelServices.RegisterChannel(channel, Type.GetType("Mono.Runtime") == null);

            RemoteObj = new RemoteObject();
            // Marshal exposes this existing instance instead of one per call, so every client
            // reaches the object whose event Program subscribes to.
            RemotingServices.Marshal(RemoteObj, "ImgGalleryRemoteObject.rem", typeof(RemoteObject));
        }
    }
}
