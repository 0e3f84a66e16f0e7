/*
 * Describes one stack frame as a method signature string, IL and native offsets, and an optional
 * source location. FromStackFrame fills all four from a System.Diagnostics.StackFrame, and
 * ExceptionInfo reuses GetMethodDescription for its TargetSite.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text;

namespace WelreLio.Core.Diagnostics
{
    public sealed class StackFrameInfo
    {
        [DataMember(Name = nameof(FileInfo))]
        public SourceFileInfo FileInfo { get; set; }

        [DataMember(Name = nameof(ILOffset))]
        public int ILOffset { get; set; }

        [DataMember(Name = nameof(Method))]
        public string Method { get; set; }

        [DataMember(Name = nameof(NativeOffset))]
        public int NativeOffset { get; set; }

        /// <summary>
        /// Builds the signature in this order: the declaring type's full name with nested-type '+'
        /// turned into '.', then the method name, generic argument names in brackets, and parameter
        /// type/name pairs. For example, method Load with generic argument T and one int parameter
        /// count, declared in nested type A.B+C, gives A.B.C.Load[T](Int32 count). A null method
        /// gives null.
        /// </summary>
        internal static string GetMethodDescription(MethodBase methodBase)
        {
            if (methodBase == null)
            {
                return null;
            }

            var stringBuilder = new StringBuilder();
            if (methodBase.DeclaringType != null)
            {
                stringBuilder.Append(methodBase.DeclaringType.FullName.Replace('+', '.'));
                stringBuilder.Append(".");
            }

            stringBuilder.Append(methodBase.Name);

            // Only a MethodInfo can be generic, so constructors never get the bracket part.
            if (methodBase is MethodInfo mi && mi.IsGenericMethod)
            {
                stringBuilder.Append(
                    $"[{string.Join(",", mi.GetGenericArguments().Select(a => a.Name))}]");
            }

            stringBuilder.Append(
                $"({string.Join(", ", methodBase.GetParameters().Select(p => (p.ParameterType?.Name ?? "<UnknownType>") + " " + p.Name))})"
            );
            return stringBuilder.ToString();
        }

        internal static StackFrameInfo FromStackFrame(System.Diagnostics.StackFrame stackFrame)
        {
            return new StackFrameInfo
            {
                FileInfo = SourceFileInfo.FromStackFrame(stackFrame),
                ILOffset = stackFrame.GetILOffset(),
                Method = GetMethodDescription(stackFrame.GetMethod()),
                NativeOffset = stackFrame.GetNativeOffset()
            };
        }
    }
}
