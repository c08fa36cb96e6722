#region Header
/**
 * ImporterFunc.cs
 *   Delegates that are used by the importer.
 **/
#endregion

namespace LitJson
{
    /// <summary>
    /// A delegate for converting from one type to another.
    /// </summary>
    /// <typeparam name="TJson">The other type</typeparam>
    /// <typeparam name="TValue">This type</typeparam>
    /// <param name="input">The conversion, which is to be stored in this type.</param>
	public delegate TValue ImporterFunc<TJson, TValue>(TJson input);
	/// <summary>
	/// Untyped form of ImporterFunc&lt;TJson, TValue&gt;, used to store importers keyed by type.
	/// </summary>
	internal delegate object ImporterFunc(object input);
}
