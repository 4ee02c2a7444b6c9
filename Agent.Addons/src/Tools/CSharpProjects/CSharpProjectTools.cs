using Agent.Core.ToolCalling;

namespace Agent.Addons.Tools.CSharpProjects;

/// <summary>Creates a .NET console application using <c>dotnet new console</c>.</summary>
public sealed class CreateConsoleProjectTool : CSharpProjectTool
{
    /// <summary>Tool id exposed to the language model.</summary>
    public const string Name = "create_csharp_console";

    /// <inheritdoc />
    public override string ToolName => Name;

    /// <inheritdoc />
    protected override string TemplateShortName => "console";

    /// <inheritdoc />
    protected override string ProjectKindName => "Console App";
}

/// <summary>Creates a .NET class library using <c>dotnet new classlib</c>.</summary>
public sealed class CreateClassLibraryProjectTool : CSharpProjectTool
{
    /// <summary>Tool id exposed to the language model.</summary>
    public const string Name = "create_csharp_classlib";

    /// <inheritdoc />
    public override string ToolName => Name;

    /// <inheritdoc />
    protected override string TemplateShortName => "classlib";

    /// <inheritdoc />
    protected override string ProjectKindName => "Class Library";
}

/// <summary>Creates an ASP.NET Core empty web project using <c>dotnet new web</c>.</summary>
public sealed class CreateWebEmptyProjectTool : CSharpProjectTool
{
    /// <summary>Tool id exposed to the language model.</summary>
    public const string Name = "create_csharp_web";

    /// <inheritdoc />
    public override string ToolName => Name;

    /// <inheritdoc />
    protected override string TemplateShortName => "web";

    /// <inheritdoc />
    protected override string ProjectKindName => "ASP.NET Core Empty";
}

/// <summary>Creates a gRPC service using <c>dotnet new grpc</c>.</summary>
public sealed class CreateGrpcProjectTool : CSharpProjectTool
{
    /// <summary>Tool id exposed to the language model.</summary>
    public const string Name = "create_csharp_grpc";

    /// <inheritdoc />
    public override string ToolName => Name;

    /// <inheritdoc />
    protected override string TemplateShortName => "grpc";

    /// <inheritdoc />
    protected override string ProjectKindName => "ASP.NET Core gRPC Service";
}

/// <summary>Creates an ASP.NET Core Web API project using <c>dotnet new webapi</c>.</summary>
public sealed class CreateWebApiProjectTool : CSharpProjectTool
{
    /// <summary>Tool id exposed to the language model.</summary>
    public const string Name = "create_csharp_webapi";

    /// <inheritdoc />
    public override string ToolName => Name;

    /// <inheritdoc />
    protected override string TemplateShortName => "webapi";

    /// <inheritdoc />
    protected override string ProjectKindName => "ASP.NET Core Web API";
}

/// <summary>Creates a native AOT Web API project using <c>dotnet new webapiaot</c>.</summary>
public sealed class CreateWebApiAotProjectTool : CSharpProjectTool
{
    /// <summary>Tool id exposed to the language model.</summary>
    public const string Name = "create_csharp_webapiaot";

    /// <inheritdoc />
    public override string ToolName => Name;

    /// <inheritdoc />
    protected override string TemplateShortName => "webapiaot";

    /// <inheritdoc />
    protected override string ProjectKindName => "ASP.NET Core Web API (native AOT)";
}

/// <summary>Creates an ASP.NET Core MVC web project using <c>dotnet new mvc</c>.</summary>
public sealed class CreateMvcProjectTool : CSharpProjectTool
{
    /// <summary>Tool id exposed to the language model.</summary>
    public const string Name = "create_csharp_mvc";

    /// <inheritdoc />
    public override string ToolName => Name;

    /// <inheritdoc />
    protected override string TemplateShortName => "mvc";

    /// <inheritdoc />
    protected override string ProjectKindName => "ASP.NET Core Web App (MVC)";
}

/// <summary>Creates an ASP.NET Core Razor Pages web project using <c>dotnet new webapp</c>.</summary>
public sealed class CreateRazorProjectTool : CSharpProjectTool
{
    /// <summary>Tool id exposed to the language model.</summary>
    public const string Name = "create_csharp_razor";

    /// <inheritdoc />
    public override string ToolName => Name;

    /// <inheritdoc />
    protected override string TemplateShortName => "webapp";

    /// <inheritdoc />
    protected override string ProjectKindName => "ASP.NET Core Web App (Razor Pages)";
}

/// <summary>Creates a Blazor Web App project using <c>dotnet new blazor</c>.</summary>
public sealed class CreateBlazorProjectTool : CSharpProjectTool
{
    /// <summary>Tool id exposed to the language model.</summary>
    public const string Name = "create_csharp_blazor";

    /// <inheritdoc />
    public override string ToolName => Name;

    /// <inheritdoc />
    protected override string TemplateShortName => "blazor";

    /// <inheritdoc />
    protected override string ProjectKindName => "Blazor Web App";
}

/// <summary>Creates a Blazor WebAssembly app using <c>dotnet new blazorwasm</c>.</summary>
public sealed class CreateBlazorWasmProjectTool : CSharpProjectTool
{
    /// <summary>Tool id exposed to the language model.</summary>
    public const string Name = "create_csharp_blazorwasm";

    /// <inheritdoc />
    public override string ToolName => Name;

    /// <inheritdoc />
    protected override string TemplateShortName => "blazorwasm";

    /// <inheritdoc />
    protected override string ProjectKindName => "Blazor WebAssembly Standalone App";
}

/// <summary>Creates a Razor class library using <c>dotnet new razorclasslib</c>.</summary>
public sealed class CreateRazorClassLibraryProjectTool : CSharpProjectTool
{
    /// <summary>Tool id exposed to the language model.</summary>
    public const string Name = "create_csharp_razorclasslib";

    /// <inheritdoc />
    public override string ToolName => Name;

    /// <inheritdoc />
    protected override string TemplateShortName => "razorclasslib";

    /// <inheritdoc />
    protected override string ProjectKindName => "Razor Class Library";
}

/// <summary>Creates a Worker Service using <c>dotnet new worker</c>.</summary>
public sealed class CreateWorkerProjectTool : CSharpProjectTool
{
    /// <summary>Tool id exposed to the language model.</summary>
    public const string Name = "create_csharp_worker";

    /// <inheritdoc />
    public override string ToolName => Name;

    /// <inheritdoc />
    protected override string TemplateShortName => "worker";

    /// <inheritdoc />
    protected override string ProjectKindName => "Worker Service";
}

/// <summary>Creates a Windows Forms app using <c>dotnet new winforms</c> (Windows desktop SDK).</summary>
public sealed class CreateWinFormsProjectTool : CSharpProjectTool
{
    /// <summary>Tool id exposed to the language model.</summary>
    public const string Name = "create_csharp_winforms";

    /// <inheritdoc />
    public override string ToolName => Name;

    /// <inheritdoc />
    protected override string TemplateShortName => "winforms";

    /// <inheritdoc />
    protected override string ProjectKindName => "Windows Forms App";
}

/// <summary>Creates a Windows Forms class library using <c>dotnet new winformslib</c> (Windows desktop SDK).</summary>
public sealed class CreateWinFormsLibraryProjectTool : CSharpProjectTool
{
    /// <summary>Tool id exposed to the language model.</summary>
    public const string Name = "create_csharp_winformslib";

    /// <inheritdoc />
    public override string ToolName => Name;

    /// <inheritdoc />
    protected override string TemplateShortName => "winformslib";

    /// <inheritdoc />
    protected override string ProjectKindName => "Windows Forms Class Library";
}

/// <summary>Creates a Windows Forms control library using <c>dotnet new winformscontrollib</c> (Windows desktop SDK).</summary>
public sealed class CreateWinFormsControlLibraryProjectTool : CSharpProjectTool
{
    /// <summary>Tool id exposed to the language model.</summary>
    public const string Name = "create_csharp_winformscontrollib";

    /// <inheritdoc />
    public override string ToolName => Name;

    /// <inheritdoc />
    protected override string TemplateShortName => "winformscontrollib";

    /// <inheritdoc />
    protected override string ProjectKindName => "Windows Forms Control Library";
}

/// <summary>Creates a WPF application using <c>dotnet new wpf</c> (Windows desktop SDK).</summary>
public sealed class CreateWpfProjectTool : CSharpProjectTool
{
    /// <summary>Tool id exposed to the language model.</summary>
    public const string Name = "create_csharp_wpf";

    /// <inheritdoc />
    public override string ToolName => Name;

    /// <inheritdoc />
    protected override string TemplateShortName => "wpf";

    /// <inheritdoc />
    protected override string ProjectKindName => "WPF Application";
}

/// <summary>Creates a WPF class library using <c>dotnet new wpflib</c> (Windows desktop SDK).</summary>
public sealed class CreateWpfLibraryProjectTool : CSharpProjectTool
{
    /// <summary>Tool id exposed to the language model.</summary>
    public const string Name = "create_csharp_wpflib";

    /// <inheritdoc />
    public override string ToolName => Name;

    /// <inheritdoc />
    protected override string TemplateShortName => "wpflib";

    /// <inheritdoc />
    protected override string ProjectKindName => "WPF Class Library";
}

/// <summary>Creates a WPF custom control library using <c>dotnet new wpfcustomcontrollib</c> (Windows desktop SDK).</summary>
public sealed class CreateWpfCustomControlLibraryProjectTool : CSharpProjectTool
{
    /// <summary>Tool id exposed to the language model.</summary>
    public const string Name = "create_csharp_wpfcustomcontrollib";

    /// <inheritdoc />
    public override string ToolName => Name;

    /// <inheritdoc />
    protected override string TemplateShortName => "wpfcustomcontrollib";

    /// <inheritdoc />
    protected override string ProjectKindName => "WPF Custom Control Library";
}

/// <summary>Creates a WPF user control library using <c>dotnet new wpfusercontrollib</c> (Windows desktop SDK).</summary>
public sealed class CreateWpfUserControlLibraryProjectTool : CSharpProjectTool
{
    /// <summary>Tool id exposed to the language model.</summary>
    public const string Name = "create_csharp_wpfusercontrollib";

    /// <inheritdoc />
    public override string ToolName => Name;

    /// <inheritdoc />
    protected override string TemplateShortName => "wpfusercontrollib";

    /// <inheritdoc />
    protected override string ProjectKindName => "WPF User Control Library";
}

/// <summary>Creates an MSTest project using <c>dotnet new mstest</c>.</summary>
public sealed class CreateMstestProjectTool : CSharpProjectTool
{
    /// <summary>Tool id exposed to the language model.</summary>
    public const string Name = "create_csharp_mstest";

    /// <inheritdoc />
    public override string ToolName => Name;

    /// <inheritdoc />
    protected override string TemplateShortName => "mstest";

    /// <inheritdoc />
    protected override string ProjectKindName => "MSTest Test Project";
}

/// <summary>Creates an MSTest Playwright project using <c>dotnet new mstest-playwright</c>.</summary>
public sealed class CreateMstestPlaywrightProjectTool : CSharpProjectTool
{
    /// <summary>Tool id exposed to the language model.</summary>
    public const string Name = "create_csharp_mstest_playwright";

    /// <inheritdoc />
    public override string ToolName => Name;

    /// <inheritdoc />
    protected override string TemplateShortName => "mstest-playwright";

    /// <inheritdoc />
    protected override string ProjectKindName => "MSTest Playwright Test Project";
}

/// <summary>Creates an NUnit project using <c>dotnet new nunit</c>.</summary>
public sealed class CreateNunitProjectTool : CSharpProjectTool
{
    /// <summary>Tool id exposed to the language model.</summary>
    public const string Name = "create_csharp_nunit";

    /// <inheritdoc />
    public override string ToolName => Name;

    /// <inheritdoc />
    protected override string TemplateShortName => "nunit";

    /// <inheritdoc />
    protected override string ProjectKindName => "NUnit Test Project";
}

/// <summary>Creates an NUnit Playwright project using <c>dotnet new nunit-playwright</c>.</summary>
public sealed class CreateNunitPlaywrightProjectTool : CSharpProjectTool
{
    /// <summary>Tool id exposed to the language model.</summary>
    public const string Name = "create_csharp_nunit_playwright";

    /// <inheritdoc />
    public override string ToolName => Name;

    /// <inheritdoc />
    protected override string TemplateShortName => "nunit-playwright";

    /// <inheritdoc />
    protected override string ProjectKindName => "NUnit Playwright Test Project";
}

/// <summary>Creates an xUnit project using <c>dotnet new xunit</c>.</summary>
public sealed class CreateXunitProjectTool : CSharpProjectTool
{
    /// <summary>Tool id exposed to the language model.</summary>
    public const string Name = "create_csharp_xunit";

    /// <inheritdoc />
    public override string ToolName => Name;

    /// <inheritdoc />
    protected override string TemplateShortName => "xunit";

    /// <inheritdoc />
    protected override string ProjectKindName => "xUnit Test Project";
}
