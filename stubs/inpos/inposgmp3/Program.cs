// STAND-IN for Inpos's pairing tool inposgmp3.exe (the maker's program, not available here). The
// real tool pairs the register with this computer while a person presses keys on both; the
// stand-in register (stubs/inpos/InposExt) needs no pairing, so this program exits at once. It
// prints nothing: under Mono it shares the bridge server's standard output.
internal static class Program
{
    private static int Main() => 0;
}
