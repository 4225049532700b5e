/*
 * Emits IL so that compiled presentation actions call back into XmlGeneratorContext. Begin, render
 * and end steps each become a call passing the action id and the current value. Property values
 * are formatted through the context, and environment variables are fetched from it. The context
 * methods are resolved once by reflection in the static constructor, and every emitted call pushes
 * the instance first via PushInstance.
 */
using System;
using System.Reflection;
using System.Reflection.Emit;

using Sage.Common.Actions;
using Sage.Common.Metadata.Model;
using Sage.Integration.Messaging.Model;
using Sage.Utilities.DynamicCode;
using Sage.Utilities.Globalization;

namespace Sage.Integration.Presentation.Xml
{
	public class XmlGeneratorActionProcessor : ObjectActionBuilder, ITargetPresentationActionBuilder
	{
		#region Constants
		const string TempLocalName = "#xgapl";
		#endregion

		#region Constructors
		static XmlGeneratorActionProcessor()
		{
			Type type = typeof (XmlGeneratorContext);
			// Lookups are by name only, so each of these context methods must stay unique by name
			// or GetMethod throws an ambiguous match error.
			_oXmlGeneratorContext_BeginRender = type.GetMethod("BeginRender");
			_oXmlGeneratorContext_Render = type.GetMethod("Render");
			_oXmlGeneratorContext_EndRender = type.GetMethod("EndRender");
			_oXmlGeneratorContext_FormatPropertyValue = type.GetMethod("FormatPropertyValue");
			_oXmlGeneratorContext_GetEnvironmentVariable = type.GetMethod("GetEnvironmentVariable");
		}
		public XmlGeneratorActionProcessor()
			: base(OpCodes.Ldarg_2)
		{
		}
		public XmlGeneratorActionProcessor(ITranslationProvider translationProvider)
			: this()
		{
			_oTranslationProvider = translationProvider;
		}
		#endregion

		#region ITargetActionBuilder Members
		void ITargetPresentationActionBuilder.BeginRender(LocalBuilder local, PresentationAction action)
		{
			CommonCall(local, action, _oXmlGeneratorContext_BeginRender);
		}
		void ITargetPresentationActionBuilder.Render(LocalBuilder local, PresentationAction action)
		{
			CommonCall(local, action, _oXmlGeneratorContext_Render);
		}
		void ITargetPresentationActionBuilder.EndRender(LocalBuilder local, PresentationAction action)
		{
			CommonCall(local, action, _oXmlGeneratorContext_EndRender);
		}
		private void CommonCall(LocalBuilder local, Sage.Common.Actions.Action action, MethodInfo method)
		{
			// Pushes the instance, the action id and the local's value in the order of the context
			// method's (Int32, Object) parameters. Value-type locals are boxed to fit the Object
			// parameter.
			IILGenerator il = IL;
			PushInstance();
			il.Emit(OpCodes.Ldc_I4, action.Id);
			il.Emit(OpCodes.Ldloc, local);
			if (local.LocalType.IsValueType)
				il.Emit(OpCodes.Box, local.LocalType);
			il.Emit(OpCodes.Call, method);
		}
		#endregion

		#region ITargetExpressionBuilder Members
		void ITargetExpressionBuilder.FormatValue(Type type, string name)
		{
			IILGenerator il = IL;
			// The value is already on the stack, so it is parked in a temporary local. The
			// instance and name are pushed, then the value is reloaded to match
			// FormatPropertyValue(name, value).
			LocalBuilder localBuilder = GetTempLocal("xgapfvl", type);
			il.Emit(OpCodes.Stloc, localBuilder);
			PushInstance();
			il.Emit(OpCodes.Ldstr, name);
			il.Emit(OpCodes.Ldloc, localBuilder);
			if (type.IsValueType)
				il.Emit(OpCodes.Box, type);
			il.Emit(OpCodes.Call, _oXmlGeneratorContext_FormatPropertyValue);
		}
		Type ITargetExpressionBuilder.PushEnvironmentVariable(string name)
		{
			IILGenerator il = IL;
			PushInstance();
			il.Emit(OpCodes.Ldstr, name);
			il.Emit(OpCodes.Call, _oXmlGeneratorContext_GetEnvironmentVariable);
			// Tells the caller the emitted call leaves an Object on the stack.
			return typeof(Object);
		}
		ITranslationProvider ITargetExpressionBuilder.TranslationProvider
		{
			get			{return _oTranslationProvider;}
			set			{_oTranslationProvider = value;}
		}
		#endregion

		#region Variables
		static MethodInfo _oXmlGeneratorContext_BeginRender;
		static MethodInfo _oXmlGeneratorContext_Render;
		static MethodInfo _oXmlGeneratorContext_EndRender;
		static MethodInfo _oXmlGeneratorContext_FormatPropertyValue;
		static MethodInfo _oXmlGeneratorContext_GetEnvironmentVariable;
		/// <summary>
		/// Set by the constructor and replaceable through the interface property.
		/// </summary>
		ITranslationProvider _oTranslationProvider;
		#endregion
	}
}
