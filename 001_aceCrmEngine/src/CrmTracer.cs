/*
 * Bridges trace calls to an external tracer library that is loaded by reflection when the class is
 * first used, and falls back to no-op handlers when it cannot be loaded. The static constructor
 * fills one delegate field per trace method. Each field holds either a dynamic method that calls
 * the matching static method on the loaded tracer type or an empty handler. Every public method
 * forwards its arguments to its field, so callers never check whether the external tracer is
 * present. The fields are set once, before any public method runs.
 */
using System;
using System.Reflection;
using System.Reflection.Emit;

namespace ace.Crm.Engine
{
    public static class CrmTracer
    {
        /// <summary>
        /// One delegate per public trace method. After the static constructor, every field holds
        /// either a bridge into the loaded tracer or an empty handler, never null.
        /// </summary>
        private static __FastTraceMessage _tme;
        private static __FastTraceMessage _tmi;
        private static __FastTraceMessage _tmn;
        private static __FastTraceMessage _tmp;
        private static __FastTraceMessage _tmq;
        private static __FastTraceMessage _tms;
        private static __FastTraceMessage _tmsc;
        private static __FastTraceMessage _tmv;
        private static __FastTraceMessage _tmw;
        private static __FastTraceException _tmx;
        private static __FastTraceMessage _incrementScope;
        private static __FastTraceMessage _decrementScope;

        /// <summary>
        /// Constructor
        /// </summary>
        static CrmTracer()
        {
            // Stays false unless every delegate was built. Any exception inside the try, such as a
            // missing assembly, type or method, leaves it false, so all fields are reset to empty
            // handlers below, not only the ones that failed.
            bool isDone = false;

            try
            {
                // Try load assembly in order to use the real tracer
                Assembly aceTracerAssembly = Assembly.Load("ace.Tracer.TraceClient, Version=5.2.0.0, Culture=neutral, PublicKeyToken=1e27ea5ddbf0abdc");
                if (aceTracerAssembly != null)
                {
                    // Try load aceTracer class type
                    Type aceTracerType = aceTracerAssembly.GetType("ace.Tracer.aceTracer", false, true);

                    if (aceTracerType != null)
                    {
                        // Create delegates for fast calls
                        _tme = GetMessageDelegate(aceTracerType, "TME");
                        _tmi = GetMessageDelegate(aceTracerType, "TMI");
                        _tmn = GetMessageDelegate(aceTracerType, "TMN");
                        _tmp = GetMessageDelegate(aceTracerType, "TMP");
                        _tmq = GetMessageDelegate(aceTracerType, "TMQ");
                        _tms = GetMessageDelegate(aceTracerType, "TMS");
                        _tmsc = GetMessageDelegate(aceTracerType, "TMSC");
                        _tmv = GetMessageDelegate(aceTracerType, "TMV");
                        _tmw = GetMessageDelegate(aceTracerType, "TMW");
                        _tmx = GetExceptionDelegate(aceTracerType, "TMX");
                        // The indent bridges use the message delegate shape, so the target
                        // IncrementIndent and DecrementIndent methods must also take a string and
                        // an object array.
                        _incrementScope = GetMessageDelegate(aceTracerType, "IncrementIndent");
                        _decrementScope = GetMessageDelegate(aceTracerType, "DecrementIndent");
                        isDone = true;
                    }
                }
            }
            catch
            {
            }

            if (!isDone)
            {
                _tme = new __FastTraceMessage(DummyTraceMessage);
                _tmi = new __FastTraceMessage(DummyTraceMessage);
                _tmn = new __FastTraceMessage(DummyTraceMessage);
                _tmp = new __FastTraceMessage(DummyTraceMessage);
                _tmq = new __FastTraceMessage(DummyTraceMessage);
                _tms = new __FastTraceMessage(DummyTraceMessage);
                _tmsc = new __FastTraceMessage(DummyTraceMessage);
                _tmv = new __FastTraceMessage(DummyTraceMessage);
                _tmw = new __FastTraceMessage(DummyTraceMessage);
                _tmx = new __FastTraceException(DummyTraceException);
                _incrementScope = new __FastTraceMessage(DummyTraceMessage);
                _decrementScope = new __FastTraceMessage(DummyTraceMessage);
            }
        }

        public static void TME(string text, params object[] args)
        {
            _tme(text, args);
        }

        public static void TMI(string text, params object[] args)
        {
            _tmi(text, args);
        }

        public static void TMN(string text, params object[] args)
        {
            _tmn(text, args);
        }

        public static void TMP(string text, params object[] args)
        {
            _tmp(text, args);
        }

        public static void TMQ(string text, params object[] args)
        {
            _tmq(text, args);
        }

        public static void TMS(string text, params object[] args)
        {
            _tms(text, args);
        }

        public static void TMSC(string text, params object[] args)
        {
            _tmsc(text, args);
        }

        public static void TMV(string text, params object[] args)
        {
            _tmv(text, args);
        }

        public static void TMW(string text, params object[] args)
        {
            _tmw(text, args);
        }

        public static void TMX(Exception ex)
        {
            _tmx(ex);
        }

        public static void DecrementIndent(string text)
        {
            // An empty array is passed because indent calls carry no format arguments but share
            // the two-parameter delegate shape.
            _decrementScope(text, new object[0]);
        }

        public static void IncrementIndent(string text)
        {
            _incrementScope(text, new object[0]);
        }

        #region Private members

        private static void DummyTraceMessage(string text, object[] args)
        {
            
        }

        private static void DummyTraceException(Exception ex)
        {

        }

        /// <summary>
        /// Builds a dynamic method, owned by CrmTracer and returning nothing, that loads its two
        /// arguments and calls the named method with no instance. The target must therefore be a
        /// static method taking a string and an object array. If no such overload exists, GetMethod
        /// returns null and EmitCall throws, which the static constructor catches.
        /// </summary>
        private static __FastTraceMessage GetMessageDelegate(Type tracerType, string methodName)
        {
            Type[] typeParameters = new Type[] { typeof(string), typeof(object[]) };
            MethodInfo info = tracerType.GetMethod(methodName, typeParameters);
            DynamicMethod method = new DynamicMethod("_FastTrace" + methodName, null, typeParameters, typeof(CrmTracer));
            ILGenerator generator = method.GetILGenerator();
            generator.Emit(OpCodes.Ldarg_0);
            generator.Emit(OpCodes.Ldarg_1);
            generator.EmitCall(OpCodes.Call, info, null);
            generator.Emit(OpCodes.Ret);
            return (__FastTraceMessage)method.CreateDelegate(typeof(__FastTraceMessage));
        }

        /// <summary>
        /// Same bridge as GetMessageDelegate, but for a single Exception parameter, so the target
        /// must be a static method taking only an Exception.
        /// </summary>
        private static __FastTraceException GetExceptionDelegate(Type tracerType, string methodName)
        {
            Type[] typeParameters = new Type[] { typeof(Exception) };
            MethodInfo info = tracerType.GetMethod(methodName, typeParameters);
            DynamicMethod method = new DynamicMethod("_FastTrace" + methodName, null, typeParameters, typeof(CrmTracer));
            ILGenerator generator = method.GetILGenerator();
            generator.Emit(OpCodes.Ldarg_0);
            generator.EmitCall(OpCodes.Call, info, null);
            generator.Emit(OpCodes.Ret);
            return (__FastTraceException)method.CreateDelegate(typeof(__FastTraceException));
        } 
        #endregion 
    }
}
