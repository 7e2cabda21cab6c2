/*
 * How serious a build problem is: an error, a warning or a plain message.
 */
namespace TordaTia.Sdk;

public enum BuildProblemSeverity { Error, Warning, Message }
