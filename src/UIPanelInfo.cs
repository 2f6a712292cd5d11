/*
 * Serializable panel record whose type is stored as a string and converted into UIPanelType after
 * Unity deserializes it. panelType is not serialized, so it is valid only after OnAfterDeserialize
 * runs. Enum.Parse throws if panelTypeString does not match a member name exactly, including case.
 * OnBeforeSerialize does nothing, so a changed panelType is never written back to panelTypeString.
 */
using UnityEngine;
using System;

[Serializable]
public class UIPanelInfo : ISerializationCallbackReceiver
{
    [NonSerialized]
    public UIPanelType panelType;
    public string panelTypeString;
    public string path;

    public void OnAfterDeserialize()
    {
        // 在反序列化后将字符串转换为 UIPanelType 枚举
        this.panelType = (UIPanelType)Enum.Parse(typeof(UIPanelType), panelTypeString);
    }

    public void OnBeforeSerialize()
    {
    
    }
}
