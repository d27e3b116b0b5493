using Autodesk.Revit.UI;
using System;

namespace EvleTra.External
{
    /// <summary>
    /// Provides a base class for plugin-loaded applications that use Revit API, 
    /// enabling dependency assembly resolution while the plugin is active.
    /// </summary>
    /// <remarks>
    /// Classes that inherit from this class get a scoped assembly resolution via the inherited methods <see cref="OnStartup(UIControlledApplication)"/> and <see cref="OnShutdown(UIControlledApplication)"/>.
    /// These methods use Revit API's startup and shutdown methods; OnShutdown is optional.
    /// The assembly resolver is active only while the plugin's
    /// <c>OnStartup</c> or <c>OnShutdown</c> routine runs and is automatically removed once the last active plugin in
    /// the AppDomain completes its execution. This reference-counted design ensures safe composition when multiple
    /// plugins are loaded by Revit within a single process, while avoiding the persistence of global assembly
    /// resolution event handlers and subsequent unexpected resolution failures in long-lived sessions.
    /// Subclasses are expected to override <c>OnStartup</c> (and, if applicable, <c>OnShutdown</c>) to implement
    /// module-specific initialization and teardown.
    /// </remarks>
    public abstract class ExternalApplication : IExternalApplication
    {
        protected UIControlledApplication? Application { get; private set; }
        protected Result Result { get; set; }

        /// <summary>
        /// This method automatically resolves plugin dependency assemblies while the inherited <see cref="ExternalApplication.OnStartup()"/> runs.
        /// </summary>
        public Result OnStartup(UIControlledApplication application)
        {
            // Set before the scope opens so the override can use it. OnShutdown leaves it as set
            // here.
            Application = application;

            // Dependencies next to the plugin's own dll resolve only while the override runs, not
            // afterwards.
            using (AssemblyResolveScope.Begin(GetType()))
            {
                OnStartup();
            }

            // Returns whatever the override stored in Result, or the enum's default value if it
            // stored nothing.
            return Result;
        }

        /// <summary>
        /// This method is optional and used to perform shutdown tasks for specific plugins.
        /// </summary>
        public Result OnShutdown(UIControlledApplication application)
        {
            using (AssemblyResolveScope.Begin(GetType()))
            {
                OnShutdown();
            }

            // Always reports success, whatever the override did or stored in Result.
            return Result.Succeeded;
        }

        
        /// <summary>
        /// An abstract method that must be overridden for plugins' tailored needs.
        /// </summary>
        protected abstract void OnStartup();
        /// <summary>
        /// Optional. The empty default still runs inside a resolve scope.
        /// </summary>
        protected virtual void OnShutdown()
        {

        }
    }
}
