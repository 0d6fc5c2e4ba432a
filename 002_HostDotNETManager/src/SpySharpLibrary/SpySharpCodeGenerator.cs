/*
 * Builds, with Reflection.Emit, a dynamic assembly that reports events. It holds a SpySharpManager
 * type with one static callback and, for each given type, a <TypeName>EventHandlers class with one
 * static method per event. Each generated method packs its arguments into an object array and
 * passes them with the event name to FireCallback, which forwards them to the registered
 * ISpySharpCallback. CreateSpySharpAssembly must run first: it triggers generation through an
 * AssemblyResolve handler and fills objectEventMap, which HookupEventHandlers and
 * TeardownEventHandlers then use to bind or unbind these methods by type name and event name.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace SpySharpLibrary
{
    internal class SpySharpCodeGenerator : IDisposable
    {
        // Array of opcodes that can be used to load arguments of the code being generated.
        static private ValueType[] ldargOpCodes = {OpCodes.Ldarg_0, OpCodes.Ldarg_1, OpCodes.Ldarg_2, OpCodes.Ldarg_3};
        
        // Array of opcodes that can be used to load constant integers.
        static private ValueType[] ldcOpCodes = {OpCodes.Ldc_I4_0, OpCodes.Ldc_I4_1, OpCodes.Ldc_I4_2, OpCodes.Ldc_I4_3, OpCodes.Ldc_I4_4, OpCodes.Ldc_I4_5, OpCodes.Ldc_I4_6, OpCodes.Ldc_I4_7, OpCodes.Ldc_I4_8};
        
        // Assembly that is dynamically generated and loaded to monitor the event process.
        private Assembly spySharpAssembly;
        
        // Array of .NET class types (System.Type) to generate an event monitoring manager for.
        private Type[] eventObjectTypes;
        
        // ArrayList of strings containing the names of events to monitor.
        private ArrayList eventForHandlingList;
        
        // Map between instance name of .NET class (string) and the spySharpAssembly type with an event monitoring manager (Type).
        private Hashtable objectEventMap;
        
        // SpySharpAssembly FireCallback MethodInfo used by event monitoring managers to issue callbacks.
        private MethodInfo internalFireMethod;
        
        /// <summary>
        /// Everything stays null until CreateSpySharpAssembly runs. HookupEventHandlers and
        /// TeardownEventHandlers read objectEventMap without a null check, so that call has to come
        /// first.
        /// </summary>
        public SpySharpCodeGenerator()
        {
            spySharpAssembly = null;
            eventObjectTypes = null;
            eventForHandlingList = null;
            objectEventMap = null;
            internalFireMethod = null;
        }

        /// <summary>
        /// Releases a field only if it implements IDisposable and just drops the type array; any
        /// exception is traced and swallowed.
        /// </summary>
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool fDisposing)
        {
            if (fDisposing)
            {
                try
                {
                    if (spySharpAssembly != null)
                    {
                        IDisposable ispySharpAssembly = spySharpAssembly as IDisposable;
                        if (ispySharpAssembly != null)
                        {
                            ispySharpAssembly.Dispose();
                        }
                    }
                    if (eventObjectTypes != null)
                    {
                        eventObjectTypes = null;
                    }
                    if (eventForHandlingList != null)
                    {
                        IDisposable ieventForHandlingList = eventForHandlingList as IDisposable;
                        if (ieventForHandlingList != null)
                        {
                            ieventForHandlingList.Dispose();
                        }
                    }
                    if (objectEventMap != null)
                    {
                        IDisposable iobjectEventMap = objectEventMap as IDisposable;
                        if (iobjectEventMap != null)
                        {
                            iobjectEventMap.Dispose();
                        }
                    }
                    if (internalFireMethod != null)
                    {
                        IDisposable iinternalFireMethod = internalFireMethod as IDisposable;
                        if (iinternalFireMethod != null)
                        {
                            iinternalFireMethod.Dispose();
                        }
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
        /// Each call starts a fresh objectEventMap and records the types and event filter that
        /// generation will read. When normal probing finds no assembly named
        /// "&lt;name&gt;.SpySharp", the runtime raises AssemblyResolve, and the attached handler
        /// emits and returns the dynamic assembly.
        /// </summary>
        public Assembly CreateSpySharpAssembly(String name, Type[] objectTypes, ArrayList eventForHandlingList)
        {
            objectEventMap = new Hashtable();
                
            eventObjectTypes = objectTypes;
            this.eventForHandlingList = eventForHandlingList;
                
            Thread.GetDomain().AssemblyResolve += new ResolveEventHandler(Application_AssemblyResolve);
            spySharpAssembly = Assembly.Load(name + ".SpySharp");
            // Detaching right after the load keeps the handler from answering other assembly
            // resolutions in the domain.
            Thread.GetDomain().AssemblyResolve -= new ResolveEventHandler(Application_AssemblyResolve);
                
            // Handler types recorded during generation are already in the map. This pass adds any
            // missing ones from the loaded assembly by the <TypeName>EventHandlers naming rule;
            // types without events have no such class and stay unmapped.
            foreach (Type objectType in eventObjectTypes)
            {
                if (!objectEventMap.Contains(objectType.Name))
                {
                    Type handlerType = spySharpAssembly.GetType(objectType.Name + "EventHandlers");
                    if (handlerType != null)
                    {
                        objectEventMap.Add(objectType.Name, handlerType);
                    }
                }
            }
            
            return spySharpAssembly;
        }

        /// <summary>
        /// Binds each generated static method to the event of the same name on target, and ignores
        /// objects whose type name has no handler class. With eventForHandlingList null all public
        /// events are used; otherwise only the listed names are, and a name the type lacks gives a
        /// null entry that is skipped. Example: a Button with the list {"Click", "Foo"} yields
        /// [Click, null], so only Click is bound, to ButtonEventHandlers.Click.
        /// </summary>
        public void HookupEventHandlers(object target)
        {
            Type targetType = target.GetType();
    
            if (objectEventMap.Contains(targetType.Name))
            {
                EventInfo[] events;
                if (eventForHandlingList == null)
                {
                    events = targetType.GetEvents();
                }
                else
                {
                    events = new EventInfo[eventForHandlingList.Count];
                    int index = 0;
                    foreach (String eventName in eventForHandlingList)
                    {
                        events[index] = targetType.GetEvent(eventName);
                        index = index + 1;
                    }
                }
                
                Type handlerType = objectEventMap[targetType.Name] as Type;

                for (int index = 0; index < events.Length; index++)
                {
                    EventInfo eventInfo = events[index];
    
                    if (eventInfo != null)
                    {
                        // Every instance of a type shares these static methods, so a report tells
                        // instances apart only through the forwarded arguments, such as sender.
                        MethodInfo methodInfo = handlerType.GetMethod(eventInfo.Name);
                        if (methodInfo != null)
                        {
                            // CreateDelegate with only a delegate type and a MethodInfo gives a
                            // delegate over the static method with no target object.
                            eventInfo.AddEventHandler(target, Delegate.CreateDelegate(eventInfo.EventHandlerType, methodInfo));
                        }
                    }
                }
            }
        }
        
        /// <summary>
        /// Uses the same event selection as HookupEventHandlers. A freshly created delegate removes
        /// the earlier one because delegates compare equal when they share method and target, and
        /// both have a null target here.
        /// </summary>
        public void TeardownEventHandlers(Object target)
        {
            Type targetType = target.GetType();
    
            if (objectEventMap.Contains(targetType.Name))
            {
                EventInfo[] events;
                if (eventForHandlingList == null)
                {
                    events = targetType.GetEvents();
                }
                else
                {
                    events = new EventInfo[eventForHandlingList.Count];
                    int index = 0;
                    
                    foreach (String eventName in eventForHandlingList)
                    {
                        events[index] = targetType.GetEvent(eventName);
                        index = index + 1;
                    }
                }
                
                Type handlerType = objectEventMap[targetType.Name] as Type;
    
                for (int index = 0; index < events.Length; index++)
                {
                    EventInfo eventInfo = events[index];
                    if (eventInfo == null)
                    {
                        continue;
                    }
                    MethodInfo methodInfo = handlerType.GetMethod(eventInfo.Name);
                    if (methodInfo != null)
                    {
                        eventInfo.RemoveEventHandler(target, Delegate.CreateDelegate(eventInfo.EventHandlerType, methodInfo));
                    }
                }
            }
        }

        /// <summary>
        /// Answers only names ending in ".SpySharp" and returns null otherwise, leaving other names
        /// to the runtime. Example: "Form1.SpySharp" gives a dynamic assembly named "Form1". The
        /// manager is emitted first because it sets internalFireMethod, which every handler method
        /// calls; without eventObjectTypes only the manager is built.
        /// </summary>
        private Assembly Application_AssemblyResolve(Object sender, ResolveEventArgs args)
        {
            AssemblyBuilder generatedAssembly = null;
                
            if (args.Name.EndsWith(".SpySharp"))
            {
               // Create a dynamic assembly with the same name and the module to contain its code.
               String name =  args.Name.Substring(0, args.Name.LastIndexOf('.'));
               AssemblyName assemblyName = new AssemblyName();
               assemblyName.Name = name;
                    
               generatedAssembly = Thread.GetDomain().DefineDynamicAssembly(assemblyName, AssemblyBuilderAccess.RunAndSave);

               // Passing false means no symbol information is emitted for the module.
               ModuleBuilder generatedModule = generatedAssembly.DefineDynamicModule(name, false);
               GenerateSpySharpManager(generatedModule);
                
               if (eventObjectTypes != null)
               {
                    GenerateSpySharpEvents(generatedModule);
               }
            }
            
            return generatedAssembly;
        }

        /// <summary>
        /// Emits SpySharpManager with a private static eventCallback field, RegisterCallback to set
        /// it and FireCallback to call it. FamANDAssem (2) OR Family (4) makes 6, the value of
        /// MethodAttributes.Public, so both methods are public static and plain GetMethod lookups
        /// by name find them.
        /// </summary>
        private void GenerateSpySharpManager(ModuleBuilder module)
        {
            TypeBuilder typeBuilder = module.DefineType("SpySharpManager", TypeAttributes.Public);
                
            // Define field to store the current active callback.
            FieldBuilder callBackField = typeBuilder.DefineField("eventCallback", typeof(ISpySharpCallback), FieldAttributes.Private|FieldAttributes.Static);
                
            // Define method to take a new callback.
            MethodBuilder registerMethod = typeBuilder.DefineMethod("RegisterCallback", MethodAttributes.FamANDAssem | MethodAttributes.Family | MethodAttributes.Static, typeof(void), new Type[]{typeof(ISpySharpCallback)});
            registerMethod.DefineParameter(1, ParameterAttributes.None, "eventCallback");
            
            // Implement method
            ILGenerator registerMethodGenerator = registerMethod.GetILGenerator();
            // The method is static, so argument 0 is the callback; it is stored straight into the
            // static field.
            registerMethodGenerator.Emit(OpCodes.Ldarg_0);
            registerMethodGenerator.Emit(OpCodes.Stsfld, callBackField);
            registerMethodGenerator.Emit(OpCodes.Ret);
                
            // Define method that will be used by event handler methods to issue callbacks.
            MethodBuilder fireMethod = typeBuilder.DefineMethod("FireCallback", MethodAttributes.FamANDAssem | MethodAttributes.Family | MethodAttributes.Static, typeof(void), new Type[]{typeof(String), typeof(Object[])});
                
            // Save fire method info
            internalFireMethod = fireMethod;
                
            fireMethod.DefineParameter(1, ParameterAttributes.None, "name");
            fireMethod.DefineParameter(2, ParameterAttributes.None, "parameters");
                
            // Implement FireCallback
            ILGenerator fireMethodGenerator = fireMethod.GetILGenerator();
                
            // Call EventCallback method if there is a callback to call.
            System.Reflection.Emit.Label returnLabel = fireMethodGenerator.DefineLabel();
            MethodInfo eventMethodInfo = typeof(ISpySharpCallback).GetMethod("EventCallback");
            // With no callback registered the branch jumps straight to ret, so events raised
            // before RegisterCallback are dropped. Otherwise it runs
            // eventCallback.EventCallback(name, parameters) through callvirt.
            fireMethodGenerator.Emit(OpCodes.Ldsfld, callBackField);
            fireMethodGenerator.Emit(OpCodes.Brfalse_S, returnLabel);
            fireMethodGenerator.Emit(OpCodes.Ldsfld, callBackField);
            fireMethodGenerator.Emit(OpCodes.Ldarg_0);
            fireMethodGenerator.Emit(OpCodes.Ldarg_1);
            fireMethodGenerator.Emit(OpCodes.Callvirt, eventMethodInfo);
                
            fireMethodGenerator.MarkLabel(returnLabel);
            fireMethodGenerator.Emit(OpCodes.Ret);
                
            // Create the dynamic class.
            typeBuilder.CreateType();
        }

        /// <summary>
        /// Generates and maps a handler class for each type whose name isn't mapped yet; types with
        /// no events return null and stay unmapped.
        /// </summary>
        private void GenerateSpySharpEvents(ModuleBuilder module)
        {
            // Generate event handlers for each class listed in the target type list.
            foreach (Type eventObjectType in eventObjectTypes)
            {
                if (!objectEventMap.Contains(eventObjectType.Name))
                {
                    Type eventHandlerType = GenerateSpySharpHandlerType(module, eventObjectType.Name + "EventHandlers", eventObjectType);
                    if (eventHandlerType != null)
                    {
                        objectEventMap.Add(eventObjectType.Name, eventHandlerType);
                    }
                }
            }   
        }
            
        /// <summary>
        /// Defines a public class with one static capture method per event, each matching the
        /// signature of the event delegate's Invoke method. Example: for Button, name is
        /// "ButtonEventHandlers" and Click gets a method Click(object sender, EventArgs e). A type
        /// with no public events gets no class, and null is returned.
        /// </summary>
        private Type GenerateSpySharpHandlerType(ModuleBuilder module, String name, Type type)
        {
            Type handlerType = null;
            
            // Get all the events of the passed in type.
            EventInfo[] events = type.GetEvents();
            if (events.Length > 0)
            {
                // Create an event handler class  for the type to house the generated methods. 
                TypeBuilder handlerTypeBuilder = module.DefineType(name, TypeAttributes.Public);

                // Generate event capture methods for each event on the type.
                for (int index = 0;index < events.Length; index++)
                {
                    EventInfo eventInfo = events[index];
                    MethodInfo handlerMethod = eventInfo.EventHandlerType.GetMethod("Invoke");
                    if (handlerMethod != null)
                    {
                        GenerateSpySharpHandlerMethod(eventInfo.Name, handlerTypeBuilder, handlerMethod);
                    }
                }
                    
                // Create the dynamic class.
                handlerType = handlerTypeBuilder.CreateType();
            }

            return handlerType;
        }
            
        /// <summary>
        /// Emits a static method named after the event whose parameters copy the delegate's, so it
        /// can be bound to that event; because the method is static, IL argument n is parameter n.
        /// The event name is pushed first and stays beneath the array work on the stack, so the
        /// final call receives (name, array). Example for EventHandler(object sender, EventArgs e):
        /// ldstr "Click", ldc.i4.2, newarr object, stloc.0; ldloc.0, ldc.i4.0, ldarg.0, stelem.ref;
        /// ldloc.0, ldc.i4.1, ldarg.1, stelem.ref; ldloc.0, call FireCallback, ret.
        /// </summary>
        private void GenerateSpySharpHandlerMethod(String eventHandlerName, TypeBuilder handlerTypeBuilder, MethodInfo handlerMethod)
        {
            ParameterInfo[] parms = handlerMethod.GetParameters();
            int length = parms.Length;

            Type[] argTypes = new Type[length];
            for (int parameterIndex = 0; parameterIndex < length; parameterIndex++)
            {
                argTypes[parameterIndex] = parms[parameterIndex].ParameterType;
            }

            // Define method that will capture events. 
            MethodBuilder method = handlerTypeBuilder.DefineMethod(eventHandlerName, MethodAttributes.FamANDAssem | MethodAttributes.Family | MethodAttributes.Static, handlerMethod.ReturnType, argTypes);

            //Implement the method
            ILGenerator methodGenerator = method.GetILGenerator();
            // Local 0 holds the argument array, which is filled element by element below.
            methodGenerator.DeclareLocal(typeof(Object[]));
                
            // Load the name of the event if the method is wired to fire events.
            if (internalFireMethod != null)
            {
                methodGenerator.Emit(OpCodes.Ldstr, eventHandlerName);
            }

            // Declare an object type array big enough to hold all the parameters passed into the event. 
            if (length <= 8)
            {
                // Counts from 0 to 8 use the short ldc.i4.n forms from the table; larger counts
                // use ldc.i4 with a full operand.
                methodGenerator.Emit((OpCode)ldcOpCodes[length]);
            }
            else
            {
                methodGenerator.Emit(OpCodes.Ldc_I4, length);
            }
            methodGenerator.Emit(OpCodes.Newarr, typeof(System.Object));
            methodGenerator.Emit(OpCodes.Stloc_0);

            for (int parameterIndex = 0; parameterIndex < length; parameterIndex++)
            {
                ParameterInfo parameterInfo = parms[parameterIndex];
                method.DefineParameter(parameterIndex + 1, ParameterAttributes.None, parameterInfo.Name);
                    
                // Add the arguments to the array.
                methodGenerator.Emit(OpCodes.Ldloc_0);
                if (parameterIndex <= 8)
                {
                    methodGenerator.Emit((OpCode)ldcOpCodes[parameterIndex]);
                }
                else
                {
                    methodGenerator.Emit(OpCodes.Ldc_I4, parameterIndex);
                }
                LoadArgument(methodGenerator, parameterIndex);
                // stelem.ref stores only references, so value-type arguments such as an int or a
                // struct are boxed first.
                if (parameterInfo.ParameterType.IsValueType)
                {
                    methodGenerator.Emit(OpCodes.Box, parameterInfo.ParameterType);
                }
                methodGenerator.Emit(OpCodes.Stelem_Ref);
            }
                
            // Call the callback method if this is an eventfiring method.
            if (internalFireMethod != null)
            {
                // Without a fire method neither the event name nor this call is emitted, so the
                // array is built and then discarded.
                methodGenerator.Emit(OpCodes.Ldloc_0);
                methodGenerator.Emit(OpCodes.Call, internalFireMethod);
            }
    
            methodGenerator.Emit(OpCodes.Ret);
        }
        
        /// <summary>
        /// Pushes an integer in the shortest form the table offers: 0 to 8 use ldc.i4.n, and
        /// anything larger uses ldc.i4 with the value as operand. Example: 5 gives ldc.i4.5, and 20
        /// gives ldc.i4 20.
        /// </summary>
        private void LoadConstant(ILGenerator generator, int constantValue)
        {
            if (constantValue <= 8)
            {
                generator.Emit((OpCode)ldcOpCodes[constantValue]);
            }
            else
            {
                generator.Emit(OpCodes.Ldc_I4, constantValue);
            }
        }

        /// <summary>
        /// Loads an argument in the shortest form: 0 to 3 use ldarg.0 to ldarg.3, 4 to 255 use
        /// ldarg.s with a one-byte index, and higher indices use ldarg. Example: index 5 emits
        /// ldarg.s 5.
        /// </summary>
        private void LoadArgument(ILGenerator generator, int argumentIndex)
        {
            if (argumentIndex <= 3)
            {
                generator.Emit((OpCode)ldargOpCodes[argumentIndex]);
            }
            else
            {
                if (argumentIndex < 256)
                {
                    generator.Emit(OpCodes.Ldarg_S, (byte)argumentIndex);
                }
                else
                {
                    generator.Emit(OpCodes.Ldarg, argumentIndex);
                }
            }
        }
    }
}
