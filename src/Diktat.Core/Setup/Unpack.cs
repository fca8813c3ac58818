namespace Diktat.Setup;

/// <summary>What a download is, which decides how it is unpacked.</summary>
internal enum Unpack { None, TarGz, Zip }
