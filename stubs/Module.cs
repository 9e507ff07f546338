/*
 * Stand-in for the runtime that hides this library's strings behind numbered calls. It decodes
 * nothing and holds no text: every call returns default(T), so a string id is null.
 */
internal static class Module {
    internal static T bn<T>(uint id) {
        return default(T);
    }

    internal static T bl<T>(uint id) {
        return default(T);
    }

    internal static T bo<T>(uint id) {
        return default(T);
    }

    internal static T bp<T>(uint id) {
        return default(T);
    }
}
