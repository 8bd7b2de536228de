using System;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Resources;
using System.Runtime.CompilerServices;
using System.Security;
using System.Security.Permissions;

// Information about this assembly is defined by the following attributes.
// Change them to the values specific to your project.

[assembly: AssemblyTitle("FRService.Library")]
[assembly: AssemblyDescription("")]
[assembly: AssemblyConfiguration("")]
[assembly: AssemblyCompany("WeldeVel Software Technologies Ltd")]
[assembly: AssemblyProduct("WeldeVel Endpoint Security")]
[assembly: AssemblyCopyright("Copyright © 2012 WeldeVel Software Technologies Ltd")]
[assembly: AssemblyTrademark("")]
[assembly: AssemblyCulture("")]
[assembly: SecurityPermission(SecurityAction.RequestMinimum, SkipVerification = false)]

// The assembly version has the format "{Major}.{Minor}.{Build}.{Revision}".
// The form "{Major}.{Minor}.*" will automatically update the build and revision,
// and "{Major}.{Minor}.{Build}.*" will update just the revision.

// Version information for an assembly consists of the following four values:
//
//      Major Version
//      Minor Version 
//      Build Number
//      Revision
//

[assembly: AssemblyVersion("8.60.6.3502")]

// suppress known issues
[assembly: SuppressMessage("Microsoft.Design", "CA1014:MarkAssembliesWithComVisible", Justification = "The assembly is not COM visible")]
[assembly: SuppressMessage("Microsoft.Usage", "CA1816:CallGCSuppressFinalizeCorrectly", Justification = "Not using GC.SuppressFinalize.")]
[assembly: SuppressMessage("Microsoft.Design", "CA1030:UseEventsWhereAppropriate", Justification = "No need to use events instead of methods")]
[assembly: SuppressMessage("Microsoft.Security", "CA5122:DoNotUsePInvokeSuppressUnmanagedCodeSecurity", Justification = "We are using constant strings for library names.")]
[assembly: SuppressMessage("Microsoft.Design", "CA1060:MovePInvokesToNativeMethodsClass", Justification = "We don't have neccesary priviliges")]
[assembly: SuppressMessage("Microsoft.Performance", "CA1822:MarkMembersAsStatic", Justification = "We are using regular members.")]
[assembly: SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "Cannot modify because it is not our code.")]
[assembly: SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Cannot modify because it is not our code.")]
[assembly: SuppressMessage("Microsoft.Performance", "CA1806:DoNotIgnoreMethodResults", Justification = "Cannot modify because it is not our code.")]
[assembly: SuppressMessage("Microsoft.Design", "CA1001:TypesThatOwnDisposableFieldsShouldBeDisposable", Justification = "Cannot modify because it is not our code.")]
[assembly: SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "Cannot modify because it is not our code.")]
[assembly: SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Cannot modify because it is not our code.")]
[assembly: SuppressMessage("Microsoft.Performance", "CA1806:DoNotIgnoreMethodResults", Justification = "Cannot modify because it is not our code.")]
[assembly: SuppressMessage("Microsoft.Design", "CA1001:TypesThatOwnDisposableFieldsShouldBeDisposable", Justification = "Cannot modify because it is not our code.")]
[assembly: SuppressMessage("Microsoft.Design", "CA1060:MovePInvokesToNativeMethodsClass", Justification = "Cannot modify because it is not our code.")]
[assembly: SuppressMessage("Microsoft.Usage", "CA1807:AvoidUnnecessaryStringCreation", MessageId = "ntdll", Justification = "Cannot modify because it is not our code.")]
[assembly: SuppressMessage("Microsoft.Performance", "CA1810:InitializeReferenceTypeStaticFieldsInline", MessageId = "ValteTra.NativeCode.Slim.#.cctor()", Justification = "Cannot modify because it is not our code.")]
[assembly: SuppressMessage("Microsoft.Design", "CA1011:ConsiderPassingBaseTypesAsParameters", MessageId = "System.Security.Principal.SecurityIdentifier.IsEqualDomainSid(System.Security.Principal.SecurityIdentifier,System.Security.Principal.SecurityIdentifier)", Justification = "Cannot modify because it is not our code.")]
[assembly: SuppressMessage("Microsoft.Interoperability", "CA1415:DeclarePInvokesCorrectly", MessageId = "ValteTra.NativeCode.Win32.PInvoke.GetTokenInformation(System.IntPtr,ValteTra.NativeCode.Win32.TOKEN_INFORMATION_CLASS,System.IntPtr,System.UInt32,System.UInt32&)", Justification = "Cannot modify because it is not our code.")]
[assembly: SuppressMessage("Microsoft.Globalization", "CA1303:DoNotPassLiteralsAsLocalizedParameters", MessageId = "System.NotImplementedException.#ctor(System.String)", Justification = "No need to localize this exception.")]
[assembly: SuppressMessage("Microsoft.Usage", "CA1816:CallGCSuppressFinalizeCorrectly", Justification = "Not using GC.SuppressFinalize in this class.")]
[assembly: SuppressMessage("Microsoft.Design", "CA1001:TypesThatOwnDisposableFieldsShouldBeDisposable", Justification = "Cannot modify because it is not our code.")]
[assembly: SuppressMessage("Microsoft.Design", "CA1012:AbstractTypesShouldNotHaveConstructors", Justification = "Cannot modify because it is not our code.")]
[assembly: SuppressMessage("Microsoft.Security", "CA2131:SecurityTransparentCodeShouldNotReferenceNonpublicSecurityCriticalCode", Justification = "Cannot modify because it is not our code.")]
