#region Header
/**
 * WrapperFactory.cs
 *   Delegate for building a wrapper around an user-defined object.
 **/
#endregion


namespace LitJson
{
    /// <summary>
    /// When registering an interface for JSON export, this delegate should
    /// be able to generate a wrapper around a user-defined object to convert
    /// it into a LitJson.JsonData object.
    /// </summary>
    /// <seealso cref="LitJson.JsonMapper.RegisterExporter"/>
    /// <seealso cref="LitJson.JsonMapper.RegisterImporter"/>
	public delegate IJsonWrapper WrapperFactory();
}
