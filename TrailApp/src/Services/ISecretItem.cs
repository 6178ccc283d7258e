/*
 * One secret byte blob: read it with a reason string, write it, or delete it.
 */
namespace TrailApp.Services;

public interface ISecretItem
{
    byte[] Read(string reason);
    void Write(byte[] data);
    void Delete();
}
