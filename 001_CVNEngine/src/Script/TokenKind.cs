/*
 * Token categories: identifiers, numbers, strings, operators and an end marker.
 */
namespace CVNEngine.Script;

public enum TokenKind { Ident, Number, String, Op, End }
