/*
 * Reports every event of a target object and of the controls beneath it to a callback for as long
 * as the watcher lives. The constructor walks the control tree to collect objects and distinct
 * types and has SpySharpCodeGenerator build the dynamic assembly for those types. It then
 * registers the callback with the generated SpySharpManager through reflection and binds handlers
 * on each collected object. Dispose walks the tree again as it stands at that moment, unbinds
 * handlers on what it finds and disposes the generator.
 */
using System;
using System.Collections;
using System.Windows.Forms;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Diagnostics;

namespace SpySharpLibrary
{
    public class SpySharpEventWatcher: IDisposable
    {
        private object eventTarget;
        private System.Type spySharpManager;
        private Assembly spySharpAssembly;
        private SpySharpCodeGenerator generator;
            
        /// <summary>
        /// name becomes the base name of the generated assembly, and a null eventForHandlingList
        /// means all public events are watched. Objects are collected parents first, in walk order,
        /// while the order of the type array follows the Hashtable.
        /// </summary>
        public SpySharpEventWatcher(String name, object target, ISpySharpCallback callback, ArrayList eventForHandlingList)
        {
            spySharpManager = null;
            spySharpAssembly = null;
            eventTarget = target;
            generator = new SpySharpCodeGenerator ();
                
            // First get access to all the object types for the target and everything in its heirarchy.
            ArrayList objectArray = new ArrayList();
            Hashtable typeTable = new Hashtable();
            GetAllObjectTypes(eventTarget, typeTable, objectArray);
            int typesCount = typeTable.Count;
            int objectCount = objectArray.Count;
            if (typesCount > 0)
            {
                // Get the all the types in a typed array for easier processing. 
                 Type[] types = new Type[typesCount];
                 Object[] objects = new Object[objectCount];
                 typeTable.Values.CopyTo(types, 0);
                 objectArray.CopyTo(objects, 0);
                    
                // Generate the SpySharp manager.
                Assembly assembly = generator.CreateSpySharpAssembly(name, types, eventForHandlingList);
                spySharpAssembly = assembly;
                // The callback is registered before any handler is bound, so FireCallback already
                // has a target by the time bound events can reach it.
                if (assembly != null)
                {
                    // Save the manager type.
                    spySharpManager = assembly.GetType("SpySharpManager");
                        
                    // Set the callback object in the eventmanager.
                    RegisterEventCallback(callback);
                        
                    // Hook up the events on all the controls in the heirarchy.
                    HookupAllObjects(objects);
                }
            }
        }

        /// <summary>
        /// Unbinding works on a fresh walk of the tree, so only objects reachable now are unbound,
        /// and exceptions are traced and swallowed. The callback set through RegisterCallback stays
        /// in the manager's static field.
        /// </summary>
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool fDisposing)
        {
            if (fDisposing)
            {
                try
                {
                    // First get access to all the object types for the target and everything in its heirarchy.
                    ArrayList objectArray = new ArrayList();
                    Hashtable typeTable = new Hashtable();
                    GetAllObjectTypes(eventTarget, typeTable, objectArray);
                                            
                    Object[] objects = new Object[objectArray.Count];
                    objectArray.CopyTo(objects, 0);
                        
                    // Tear down the events on all the controls in the heirarchy.
                    TeardownAllObjects(objects);
                        
                    SpySharpCodeGenerator igenerator = generator;
                    if (igenerator != null)
                    {
                        igenerator.Dispose();
                    }
                }
                catch (Exception ex)
                {
                        Trace.WriteLine(ex);
                }
            }
        }
            
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Records every object reached in objectArray and each new type name in typeTable, keyed
        /// by short name. The children of every control are visited, whether or not its type name
        /// was already in the table.
        /// </summary>
        private void GetAllObjectTypes(object target, Hashtable typeTable, ArrayList objectArray)
        {
            string targetTypeName = target.GetType().Name;
            
            // Save the object array.
            objectArray.Add(target);
    
            // Add the type information to the table.  
            if (!typeTable.Contains(targetTypeName))
            {
                typeTable.Add(targetTypeName, target.GetType());
            }
                    
            // Recursively call this method for all subcontrols if this is a container control.
            ContainerControl container = target as ContainerControl;
            // ContainerControl derives from Control, so the return keeps such a control's
            // children from being walked twice.
            if (container != null)
            {
                foreach(System.Windows.Forms.Control subcontrol in container.Controls)
                {
                    GetAllObjectTypes(subcontrol, typeTable, objectArray);
                }
                return;
            }
    
            // Recursively call this method for all subcontrols if this is any other type of control.
            Control control = target as Control;
            if (control != null)
            {
                foreach(System.Windows.Forms.Control subcontrol in control.Controls)
                {
                    GetAllObjectTypes(subcontrol, typeTable, objectArray);
                }
            }
        }

        /// <summary>
        /// Hooks objects in the order they were collected; the generator ignores objects whose type
        /// has no handler class.
        /// </summary>
        private void HookupAllObjects(object[] targets)
        {
            for (int index = 0;index < targets.Length; index++)
            {
                generator.HookupEventHandlers(targets[index]);
            }
        }

        private void TeardownAllObjects(object[] targets)
        {
             for (int index = 0;index < targets.Length; index++)
             {
                 generator.TeardownEventHandlers(targets[index]);
             }
        }

        private void RegisterEventCallback(ISpySharpCallback callback)
        {
            object[] parms = new object[] {callback};
            CallManagerMethod("RegisterCallback", parms);
        }
            
        /// <summary>
        /// Calls a static method of the generated manager by name, passing null as the instance,
        /// and does nothing if the manager type or the method is missing. GetMethod finds
        /// RegisterCallback because its access flags amount to Public.
        /// </summary>
        private void CallManagerMethod(String methodName, object[] parameters)
        {
            System.Type managerType = spySharpManager;
            if (managerType != null)
            {
                MethodInfo methodInfo = managerType.GetMethod(methodName);
                if (methodInfo != null)
                {
                    methodInfo.Invoke(null, parameters);
                }
            }
        }
    }
}
