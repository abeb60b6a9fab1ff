using System;

/// <summary>
/// Names a harness scenario method and says what it proves; <see cref="HarnessContext.Find"/>
/// finds a scenario by this name as well as by its key in <see cref="HarnessScenarios.All"/>.
/// </summary>
[AttributeUsage(AttributeTargets.Method)]
public class HarnessScenarioAttribute : Attribute
{
    public string Name { get; }
    public string Description { get; }

    public HarnessScenarioAttribute(string name, string description)
    {
        Name = name;
        Description = description;
    }
}
