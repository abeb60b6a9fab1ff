using System;

/// <summary>
/// An object placed in a field room; its hooks are its Lua file.
/// </summary>
[Serializable]
public class FieldObjectJson : BaseJson
{
}
