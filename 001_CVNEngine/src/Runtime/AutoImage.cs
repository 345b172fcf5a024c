/*
 * Holds one image path as a record that compares equal by path.
 */
using CVNEngine.Script;

namespace CVNEngine.Runtime;

public sealed record AutoImage(string Path);
