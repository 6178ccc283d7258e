/*
 * Five states a device can report; Alone is the default zero value of the enum.
 */
namespace Trail.Sync;

public enum DeviceStatus
{
	Alone,
	Waiting,
	Owner,
	Editor,
	Reader,
}
