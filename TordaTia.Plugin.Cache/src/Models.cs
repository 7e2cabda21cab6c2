namespace TordaTia.Plugin.Cache;

/// <summary>What a registered server connects to.</summary>
internal enum CacheServerKind { Server, Cluster, Sentinel, Memcached }

/// <summary>What a node in the browser tree stands for: a registered item, a Redis database or a
/// Memcached server, a folder made to order, one key, or a note somewhere in the tree.</summary>
internal enum CacheNodeKind { Server, Database, Folder, Key, Note }
