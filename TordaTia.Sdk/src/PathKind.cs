/*
 * Tells whether a path names nothing, a file or a folder.
 */
namespace TordaTia.Sdk;

public enum PathKind { None, File, Folder }
