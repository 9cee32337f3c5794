/*
 * Read-only messenger message that carries the password, whether it was set, the WebXi client, the
 * connection address, the device id and the thin-connect flag together. All values are fixed when
 * the message is built.
 */
using System;
using MvvmCross.Plugin.Messenger;
using DORRIBEX.Shared.Core.Services.WebXi;

namespace DORRIBEX.Shared.Core.Messages;

public class PasswordChangedMessage(object sender, string password, bool passwordSet,
        WebXiServiceClient client, bool thinConnect, Uri address, string deviceId) :
    MvxMessage(sender)
{
    public string Password { get; } = password;
    public bool PassWordSet { get; } = passwordSet;
    public WebXiServiceClient Client { get; } = client;

    public bool ThinConnect { get; } = thinConnect;
    public Uri Address { get; } = address;
    public string DeviceId { get; } = deviceId;
}
