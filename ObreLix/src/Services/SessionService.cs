/*
 * Holds the shared session state: the ECU info, its variant and the memory layout built from them.
 * Establish stores info and variant, then derives Layout through MemoryLayout.For. Clear nulls
 * both references and resets Variant.
 */
using VelteVan.Core.Models;

namespace ObreLix.Services;

public interface ISessionService
{
    EcuInfo? Info       { get; }
    MemoryLayout? Layout  { get; }
    EcuVariant Variant  { get; }
    bool IsActive       { get; }
    void Establish(EcuInfo info, EcuVariant variant);
    void Clear();
}

public sealed class SessionService : ISessionService
{
    public EcuInfo? Info        { get; private set; }
    public MemoryLayout? Layout { get; private set; }
    public EcuVariant Variant   { get; private set; }
    /// <summary>
    /// Variant is not checked here because an enum has no null state.
    /// </summary>
    public bool IsActive        => Info is not null && Layout is not null;

    public void Establish(EcuInfo info, EcuVariant variant)
    {
        Info    = info;
        Variant = variant;
        Layout  = MemoryLayout.For(info, variant);
    }

    public void Clear()
    {
        Info    = null;
        Layout  = null;
        Variant = default;
    }
}
