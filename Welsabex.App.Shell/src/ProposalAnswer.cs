/*
 * The two answers to a proposal: Accept or Reject.
 */
namespace Welsabex.App.Shell;

using System.Runtime.CompilerServices;
using System.Text.Json;
using Welsabex.Boundary;
using Welsabex.SharedApi;

public enum ProposalAnswer
{
    Accept,
    Reject,
}
