namespace Trail.Engine.Processes;

// The optional second layer: a place seen on a device, appended by the desktop daemon,
// which cannot reach the persistent file. Paths start with "~" for the sync root.
public sealed record StoragePlaceSeen(Guid Uid,
                                      Guid Place,
                                      string Device,
                                      string Path,
                                      PlaceState State,
                                      int Millis,
                                      string Checked);
