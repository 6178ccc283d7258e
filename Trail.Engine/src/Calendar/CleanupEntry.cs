/*
 * Defines an immutable value record pairing a uid with an optional calendar id and a source
 * string.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Ical.Net;
using Ical.Net.CalendarComponents;
using Ical.Net.DataTypes;
using Trail.Engine.Documents;

namespace Trail.Engine.Calendar;

public sealed record CleanupEntry(Guid Uid, Guid? Calendar, string Source);
