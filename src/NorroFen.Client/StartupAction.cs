/*
 * Two enums: where login credentials came from, and what startup does next.
 */
using System.Security.Cryptography;

namespace NorroFen.Client;

public enum LoginSource
{
    DeviceToken,
    Password
}

public enum StartupAction
{
    ShowSettings,
    StartSession
}
