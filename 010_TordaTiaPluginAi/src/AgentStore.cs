namespace TordaTia.Plugin.Ai;
