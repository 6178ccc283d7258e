using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Trail.Engine;

namespace Trail.Data;

/// <summary>An error raised while producing the data export.</summary>
public sealed class DataExportException(string message) : Exception(message);
