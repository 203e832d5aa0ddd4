/*
 * Pairs a callback with its context, and declares an attribute for properties or methods whose
 * RetType names the type a callback's retData must match.
 */
using System;

namespace GeneralGommunication {
    public class CallBackHandlerContext {
        /// <summary>回调时候传送给回调函数</summary>
        public CallBackHandler asyncDelegate;
        /// <summary>回调时候传送给回调函数</summary>
        public object asyncContext;
    }

    /// <summary>标注了该Attribute的属性, 完成了回调</summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Method)]
    public class CallBackAttribute : Attribute {
        /// <summary>属性的类型, 用来做变量类型检查且AsyncDataHandler里的retData也需要符合该类型</summary>
        public Type RetType;

        public CallBackAttribute(Type type) {
            RetType = type;
        }
    }
}
