namespace DRADEREX.Eclipse.Services;

/// <summary>
/// Holds the Supervisor's API key and checks the keys that callers present.
/// </summary>
public interface IAuthKeyService
{
    bool ValidateKey(string key);
}
