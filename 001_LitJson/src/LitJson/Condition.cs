#region Header
/**
 * Condition.cs
 *   Simple enumeration holding possible internal parser states.
 **/
#endregion



namespace LitJson
{
	/// <summary>
	/// Parser states used while reading JSON.
	/// </summary>
	internal enum Condition
	{
		InArray,
		InObject,
		NotAProperty,
		Property,
		Value
	}
}
