// The start: does the host's part (filled in by the issue on the start).
public static class Program { public static void Main() { } }
