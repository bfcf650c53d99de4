namespace DalvaTor.ApiManagement.Models.Responses
{
    /// <summary>
    /// The client configuration the API sends, held in UserSettingsModel.Configuration. No member
    /// of it is read yet.
    /// </summary>
    public class ConfigurationResponse
    {
    }
}
