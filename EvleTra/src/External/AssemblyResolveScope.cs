/*
 * Keeps an AssemblyResolve handler subscribed only while at least one scope is open, probing the
 * directories of the plugins that opened those scopes. Begin pushes a directory onto a shared
 * stack and installs the handler on the first push. Disposing a scope pops one entry and
 * uninstalls the handler once the stack is empty. When the runtime's handler field is reachable,
 * ResolveAssembly is placed ahead of handlers already subscribed, and uninstalling writes the
 * chain back without it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Loader;
using System.Threading;

namespace EvleTra.External
{
    /// <summary>
    /// Provides a reference-counted assembly resolution scope that is active only while an external Revit plugin is
    /// executing. This permits dependency co-location across multiple plugins sharing a single Revit process while
    /// ensuring the resolver is removed once no active plugin remains.
    /// </summary>
    internal static class AssemblyResolveScope
    {
        /// <summary>
        /// Guards the stack and both flags.
        /// </summary>
        private static readonly object SyncRoot = new();
        /// <summary>
        /// Holds one directory per open scope; its count acts as the reference count that decides
        /// uninstall.
        /// </summary>
        private static readonly Stack<string> SearchDirectories = new();
        private static ResolveEventHandler? _previousResolvers;
        private static bool _resolverInstalled;
        /// <summary>
        /// True only when detaching succeeded, which selects how UninstallResolver removes the
        /// handler.
        /// </summary>
        private static bool _resolverReordered;

        /// <summary>
        /// Begins an assembly-resolution scope rooted in the assembly that ultimately defines the referenced type.
        /// </summary>
        /// <param name="type">A type whose defining assembly should anchor dependency resolution for the duration of the scope.</param>
        /// <returns>A disposable scope handle. The handle becomes a no-op for default-context or unmanaged callers.</returns>
        public static IDisposable Begin(Type type)
        {
            // Types outside the default load context get the no-op scope and push nothing.
            if (AssemblyLoadContext.GetLoadContext(type.Assembly) != AssemblyLoadContext.Default)
            {
                return EmptyScope.Instance;
            }

            // A module with no usable file path, such as the "<Unknown>" marker, leaves nothing to
            // probe.
            string? modulePath = type.Module.FullyQualifiedName;
            if (string.IsNullOrWhiteSpace(modulePath) || modulePath == "<Unknown>")
            {
                return EmptyScope.Instance;
            }

            string? directoryPath = Path.GetDirectoryName(modulePath);
            if (string.IsNullOrWhiteSpace(directoryPath))
            {
                return EmptyScope.Instance;
            }

            lock (SyncRoot)
            {
                SearchDirectories.Push(directoryPath);
                if (!_resolverInstalled)
                {
                    InstallResolver();
                }

            }

            return new Scope();
        }

        private static void InstallResolver()
        {
            // On success the existing chain is emptied, so subscribing ResolveAssembly next and
            // re-adding the old chain after it makes ResolveAssembly the first handler in the
            // chain.
            _previousResolvers = TryDetachExistingResolvers(out _resolverReordered);
            AppDomain.CurrentDomain.AssemblyResolve += ResolveAssembly;

            // If detaching failed, ResolveAssembly was simply appended after any existing
            // handlers.
            if (_resolverReordered && _previousResolvers is not null)
            {
                AppDomain.CurrentDomain.AssemblyResolve += _previousResolvers;
            }

            _resolverInstalled = true;
        }

        private static Assembly? ResolveAssembly(object? sender, ResolveEventArgs args)
        {
            string[] candidateDirectories;
            lock (SyncRoot)
            {
                if (SearchDirectories.Count == 0)
                {
                    return null;
                }

                // The stack is copied under the lock so probing runs unlocked, and the copy is
                // newest first: with A's scope and then B's open, Foo.dll is tried in B's
                // directory, then A's.
                candidateDirectories = SearchDirectories.ToArray();
            }

            // Version, culture and key token are ignored; only the simple name is probed.
            string simpleName = new AssemblyName(args.Name).Name;
            if (string.IsNullOrWhiteSpace(simpleName))
            {
                return null;
            }

            foreach (string directory in candidateDirectories)
            {
                string candidatePath = Path.Combine(directory, simpleName + ".dll");
                if (File.Exists(candidatePath))
                {
                    // The first directory holding the file wins, even if that file's version
                    // differs from the one requested.
                    return Assembly.LoadFrom(candidatePath);
                }
            }

            return null;
        }

        private static ResolveEventHandler? TryDetachExistingResolvers(out bool reordered)
        {
            try
            {
                // The null argument only selects the declaring type of the static field.
                ref ResolveEventHandler? resolverHandlers = ref RuntimeAccessors.GetAssemblyResolveHandlers(null!);
                ResolveEventHandler? previous = resolverHandlers;
                resolverHandlers = null;
                reordered = true;
                return previous;
            }
            catch
            {
                // Any failure reaching the field falls back to plain event subscription without
                // reordering.
                reordered = false;
                return null;
            }
        }

        private static void UninstallResolver()
        {
            if (!_resolverInstalled)
            {
                return;
            }

            if (_resolverReordered)
            {
                // The current chain is written back without ResolveAssembly, so a handler another
                // component added while a scope was open stays subscribed.
                RestoreExistingResolvers((ResolveEventHandler?)Delegate.Remove(
                    RuntimeAccessors.GetAssemblyResolveHandlers(null!), (ResolveEventHandler)ResolveAssembly));
            }
            else
            {
                AppDomain.CurrentDomain.AssemblyResolve -= ResolveAssembly;
            }

            _previousResolvers = null;
            _resolverInstalled = false;
            _resolverReordered = false;
        }

        private static void RestoreExistingResolvers(ResolveEventHandler? resolvers)
        {
            try
            {
                RuntimeAccessors.GetAssemblyResolveHandlers(null!) = resolvers;
            }
            catch
            {
                // If the field cannot be written, ResolveAssembly is still unsubscribed through
                // the event.
                AppDomain.CurrentDomain.AssemblyResolve -= ResolveAssembly;
            }
        }

        private static class RuntimeAccessors
        {
            /// <summary>
            /// Binds by name to a static AssemblyResolve field of AssemblyLoadContext, which is
            /// read and written by reference.
            /// </summary>
            [UnsafeAccessor(UnsafeAccessorKind.StaticField, Name = "AssemblyResolve")]
            internal static extern ref ResolveEventHandler? GetAssemblyResolveHandlers(AssemblyLoadContext context);
        }

        private sealed class Scope : IDisposable
        {
            private int _disposed;

            public void Dispose()
            {
                // Interlocked.Exchange makes a second or concurrent Dispose a no-op, so each
                // handle pops at most once.
                if (Interlocked.Exchange(ref _disposed, 1) != 0)
                {
                    return;
                }

                lock (SyncRoot)
                {
                    if (SearchDirectories.Count > 0)
                    {
                        SearchDirectories.Pop();
                    }

                    // The last scope to close removes the handler; a later Begin installs it
                    // again.
                    if (SearchDirectories.Count == 0)
                    {
                        UninstallResolver();
                    }
                }
            }
        }

        private sealed class EmptyScope : IDisposable
        {
            public static readonly EmptyScope Instance = new();

            public void Dispose()
            {

            }
        }

    }
}
