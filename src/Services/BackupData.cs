/*
 * Holds the shortcut list and app settings as one object; JsonRequired makes System.Text.Json
 * deserialization fail when either property is missing.
 */
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.IO.Compression;
using ExpansorDeTexto.Models;

namespace ExpansorDeTexto.Services
{
    public sealed class BackupData
    {
        [JsonRequired]
        public List<ShortcutItem> Shortcuts { get; set; } = new();
        [JsonRequired]
        public AppSettings Settings { get; set; } = new();
    }
}
