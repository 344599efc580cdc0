namespace Welsabex.Boundary;
