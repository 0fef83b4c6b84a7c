/*
 * Exposes the mod's version and author as compile-time string constants.
 */
using System;

namespace SyroNor;

public static class ModInfo
{
    public const string Version = "0.8.4";
    public const string Author  = "TalriTo";
}
