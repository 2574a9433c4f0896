namespace WelriNor;

/// <summary>
/// Key forms part of the factory cache key, so distinct credential sets need distinct keys.
/// </summary>
public interface IOpcUaClientSecureCredentials
{
	/// <summary>
	/// The key used to differentiate credential sets.
	/// </summary>
	string Key { get; }
	/// <summary>
	/// Safely handles using credentials for a given action. This avoids sensitive data persisting in memory.
	/// </summary>
	/// <param name="action">The action to use the credentials in safely.</param>
	void UsingCredentials(Action<(string username, byte[] password)> action);
}
