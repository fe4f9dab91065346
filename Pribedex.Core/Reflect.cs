using System;
using System.Collections.Generic;
using System.Linq;

namespace Pribedex.Core
{
    using System.Reflection;

    /// <summary>
    /// Class for help with reflection
    /// </summary>
    public static class Reflect
    {
        /// <summary>
        /// class for variables
        /// </summary>
        /// <typeparam name="TMember">Type</typeparam>
        public class Var<TMember>
        {
            /// <summary>
            /// getter
            /// </summary>
            public Func<TMember> Get { get; set; }

            /// <summary>
            /// Name
            /// </summary>
            public string Name { get; set; }

            /// <summary>
            /// Setter
            /// </summary>
            public Action<TMember> Set { get; set; }

            /// <summary>
            /// value
            /// </summary>
            public TMember Value
            {
                // Throws NullReferenceException if Get or Set was never assigned. The Var objects
                // built by the methods below always have both delegates set.
                get { return this.Get.Invoke(); }
                set { this.Set.Invoke(value); }
            }
        }

        /// <summary>
        /// Enumerates the public fields and then the public properties of an instance.
        /// </summary>
        /// <typeparam name="TMember">
        /// The member type.
        /// </typeparam>
        /// <typeparam name="TContainer">
        /// The container type.
        /// </typeparam>
        public static IEnumerable<Var<TMember>> MembersOf<TMember, TContainer>(TContainer c)
            where TMember : class where TContainer : class
        {
            // Members come from the declared type TContainer, not c.GetType(), so members that
            // only a derived runtime type adds are not listed. GetFields() with no flags also
            // returns public static fields, not only instance ones.
            Type containerType = typeof(TContainer);
            foreach (FieldInfo fieldInfo in containerType.GetFields())
            {
                // Each loop iteration has its own fieldInfo, so every Get and Set stays bound to
                // its own member. A value that is not a TMember reads as null rather than
                // throwing.
                yield return new Var<TMember>
                                 {
                                     Name = fieldInfo.Name,
                                     Set = x => fieldInfo.SetValue(c, x),
                                     Get = () => fieldInfo.GetValue(c) as TMember,
                                 };
            }

            // All fields come before any property in the sequence. GetProperties() also returns
            // indexers, whose Get and Set throw because no index is passed. Set on a property
            // without a setter throws as well.
            foreach (PropertyInfo propertyInfo in containerType.GetProperties())
            {
                yield return new Var<TMember>
                                 {
                                     Name = propertyInfo.Name,
                                     Set = x => propertyInfo.SetValue(c, x, null),
                                     Get = () => propertyInfo.GetValue(c, null) as TMember,
                                 };
            }
        }

        /// <summary>
        /// Enumerates the names of the public static fields and properties.
        /// </summary>
        /// <typeparam name="TMember">
        /// The member type.
        /// </typeparam>
        /// <typeparam name="TContainer">
        /// The container type.
        /// </typeparam>
        public static IEnumerable<string> PublicStaticNamesOf<TMember, TContainer>()
        {
            // Nothing runs until the caller starts iterating, and each member list is read in full
            // when its loop is reached.
            Type containerType = typeof(TContainer);
            foreach (FieldInfo fieldInfo in
                containerType.GetFields(BindingFlags.Public | BindingFlags.Static).ToArray())
            {
                yield return fieldInfo.Name;
            }

            foreach (PropertyInfo propertyInfo in
                containerType.GetProperties(BindingFlags.Public | BindingFlags.Static).ToArray())
            {
                yield return propertyInfo.Name;
            }
        }

        /// <summary>
        /// Enumerates the names of the public static fields and properties.
        /// </summary>
        /// <typeparam name="TContainer">
        /// The container type.
        /// </typeparam>
        public static IEnumerable<string> PublicStaticNamesOf<TContainer>()
        {
            return PublicStaticNamesOf<TContainer, TContainer>();
        }

        /// <summary>
        /// Enumerates the public static fields and properties.
        /// </summary>
        /// <typeparam name="TContainer">
        /// The container type.
        /// </typeparam>
        public static IEnumerable<Var<TContainer>> PublicStaticValuesOf<TContainer>() where TContainer : class
        {
            // Every public static member is listed. Those whose value is not a TContainer read as
            // null.
            return PublicStaticValuesOf<TContainer, TContainer>();
        }

        /// <summary>
        /// Enumerates the public static fields and properties.
        /// </summary>
        /// <typeparam name="TMember">
        /// The member type.
        /// </typeparam>
        /// <typeparam name="TContainer">
        /// The container type.
        /// </typeparam>
        public static IEnumerable<Var<TMember>> PublicStaticValuesOf<TMember, TContainer>()
            where TMember : class where TContainer : class
        {
            Type containerType = typeof(TContainer);

            foreach (FieldInfo fieldInfo in
                containerType.GetFields(BindingFlags.Public | BindingFlags.Static).ToArray())
            {
                // Static members take null as the target instance.
                yield return new Var<TMember>
                                 {
                                     Name = fieldInfo.Name,
                                     Set = x => fieldInfo.SetValue(null, x),
                                     Get = () => fieldInfo.GetValue(null) as TMember,
                                 };
            }

            foreach (PropertyInfo propertyInfo in
                containerType.GetProperties(BindingFlags.Public | BindingFlags.Static).ToArray())
            {
                yield return new Var<TMember>
                                 {
                                     Name = propertyInfo.Name,
                                     Set = x => propertyInfo.SetValue(null, x, null),
                                     Get = () => propertyInfo.GetValue(null, null) as TMember,
                                 };
            }
        }
    }
}
