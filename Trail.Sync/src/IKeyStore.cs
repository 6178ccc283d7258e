namespace Trail.Sync;

// The device's private key, per device — the engine keeps no secret itself;
// the shell decides what keeps the secret.
public interface IKeyStore
{
	// The device's private key, or null when there is none.
	string? Load(string deviceId);

	// Keeps the private key until read back.
	void Save(string deviceId, string privateKey);
}
