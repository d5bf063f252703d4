/*
 * Defines the data that triggers fire and actions filter on. ITriggerData is the common root, and
 * each I...TriggerData interface names one kind of event with read-only values. EventManager hands
 * a data object to every action that lists any type the object is an instance of, so one class
 * implementing several interfaces reaches several kinds of action. The enums name device kinds and
 * the parts of a ShiftX command, and each starts with an Unknown or None member, which is what an
 * unset field reads as.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace QuareRix.Base.Scripts.Common
{
    /// <summary>
    /// Marker of everything a trigger fires; actions pick the data by the interfaces below.
    /// </summary>
    public interface ITriggerData
    {
    }

    /// <summary>
    /// Only ATriggerData instances can go through ATrigger.FireTrigger, while AAction.FireTrigger
    /// accepts any ITriggerData.
    /// </summary>
    public abstract class ATriggerData : ITriggerData
    {
    }

    public enum EmitterDeviceType
    {
        Unknown,
        PhidgetRFIDReader,
        PhidgetInterfaceKit,
        QuareRixRFIDReader,
        DeviceManager
    }

    public enum ShiftXAction
    {
        Unknown,
        Store,
        Reset,
        FactoryReset,
        Relative,
        Absolute
    }

    public enum ShiftXType
    {
        None,
        Translation,
        Rotation,
        Scale
    }

    public enum ShiftXAxis
    {
        None,
        X,
        Y,
        Z
    }

    public interface IKeyInputTriggerData : ITriggerData
    {
        char Key { get; }
        KeyCode KeyCode { get; }
    }

    public interface IMaterialChangeTriggerData : ITriggerData
    {
        string ParentName { get; }
        string MeshName { get; }
        string NewMaterial { get; }
        URLQueryData Query { get; }
        List<VideoTextureInfo> VideoTextureInfos { get; }
    }

    public interface IColorChangeTriggerData : ITriggerData
    {
        string ParentName { get; }
        string MeshName { get; }
        Color NewColor { get; }
    }

    public interface IObjectChangedTriggerData : ITriggerData
    {
        string ObjectName { get; }
    }

    public interface IRFIDTagChangedTriggerData : ITriggerData
    {
        string Tag { get; }
        int DeviceId { get; }
        EmitterDeviceType DeviceType { get; }
    }

    /// <summary>
    /// This interface has no DeviceType, unlike IRFIDTagChangedTriggerData, and an action listing
    /// only one of the two receives only data implementing that one.
    /// </summary>
    public interface ISingleRFIDTagChangedTriggerData : ITriggerData
    {
        string Tag { get; }
        int DeviceId { get; }
    }

    public interface IPlateChangedTriggerData : ITriggerData
    {
        int NewPlate { get; }
    }

    public interface IShiftXEventTriggerData : ITriggerData
    {
        ShiftXAction Action { get; }
        ShiftXType Type { get; }
        ShiftXAxis Axis { get; }
        float Value { get; }
        string Tag { get; }
    }

    public interface IShiftXAllowedTriggerData : ITriggerData
    {
        bool Allowed { get; }
    }

    public interface IRFIDBlackScreenTriggerData : ITriggerData
    {
        bool IsEnabled { get; }
        int DelayMilliseconds { get; }
    }

    public interface IDateTimeChangedTriggerData : ITriggerData
    {
        DateTime Now { get; }
    }

    public interface IAnimationEndTriggerData : ITriggerData
    {
    }

    public interface IDiceUpFaceChangedTriggerData : ITriggerData
    {
        string UpFaceName { get; }
    }

    public interface IDiceAreaChangedTriggerData : ITriggerData
    {
        int AreaIndex { get; }
    }
}
