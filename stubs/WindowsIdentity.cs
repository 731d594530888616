// Stand-in for the Windows user identity, which Mono leaves unimplemented off Windows. Declared in
// the global namespace, it is found before System.Security.Principal's; the user's name stands in
// for the SID, so the single-instance mutex stays per user.
sealed class WindowsIdentity {
    public static WindowsIdentity GetCurrent() => new();
    public UserId? User { get; } = new(System.Environment.UserName);

    public sealed record UserId(string Value);
}
