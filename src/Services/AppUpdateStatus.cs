/*
 * Immutable snapshot pairing an update state and message with an optional version, a progress
 * value and an IsManual flag.
 */
using System;
using System.IO.Compression;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using Velopack;
using System.Security.Cryptography;

namespace SolvaLio.Services;

/// <summary>
/// Callers may pass only State and Message, since the rest default; Progress is not range-checked.
/// </summary>
public sealed record AppUpdateStatus(
    AppUpdateState State,
    string Message,
    string? Version       = null,
    int    Progress       = 0,
    bool   IsManual       = false);
