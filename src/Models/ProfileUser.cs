/*
 * A user named by a profile; whether that user is masked depends on Scope.
 */
namespace StingrayDbMasking.Models;

public sealed class ProfileUser
{
    public string UserName { get; init; } = "";
}
