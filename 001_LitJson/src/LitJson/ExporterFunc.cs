#region Header
/**
 * ExporterFunc.cs
 *   Delegates that are used by the exporter.
 **/
#endregion

namespace LitJson
{
    /// <summary>
    /// Delegate for converting from this type to another type.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="obj">The object to convert from.</param>
    /// <param name="writer">Used to write the json to.</param>
	public delegate void ExporterFunc<T>(T obj, JsonWriter writer);
	/// <summary>
	/// Untyped form of ExporterFunc&lt;T&gt;, so exporters of any type can be stored in one table.
	/// </summary>
	internal delegate void ExporterFunc(object obj, JsonWriter writer);
}
