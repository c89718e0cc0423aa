namespace CalbeNix.Node; internal static class SupervisorPlatform {}
