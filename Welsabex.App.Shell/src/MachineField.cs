/*
 * Names three machine fields: Name, Os and Can.
 */
namespace Welsabex.App.Shell;

using Welsabex.Boundary;

public enum MachineField
{
    Name,
    Os,
    Can,
}
