/*
 * Sorts a consent problem as transient, or bound to this request or this account.
 */
namespace Welsabex.App.Shell;

public enum ConsentProblemKind
{
    Transient,
    ForThisRequest,
    ForThisAccount,
}
