namespace TORBETEC.App.Services;

using TORBETEC.Core.Models;

/// <summary>A request to use an outside model on a chosen device.</summary>
public sealed record ExternalModelRequest(ExternalModelLink Model,
    ExternalDeviceTarget DeviceTarget = ExternalDeviceTarget.Automatic);
