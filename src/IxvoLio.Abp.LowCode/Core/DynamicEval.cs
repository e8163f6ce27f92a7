/*
 * Evaluates C#-syntax expression strings with DynamicExpresso, exposing each DynamicData as a
 * named, typed variable; the work is synchronous and only wrapped in completed tasks.
 */
using DynamicExpresso;
using Volo.Abp.DependencyInjection;

namespace IxvoLio.Abp.LowCode.Core;

/// <summary>表达式中的一个变量</summary>
public record DynamicData(string Name, Type Type, object Value);

/// <summary>计算表达式（C# 语法），变量为 inputs</summary>
public interface IDynamicEval
{
    Task<T> Eval<T>(string expression, IEnumerable<DynamicData> inputs);

    Task<object> Eval(string expression, Type type, IEnumerable<DynamicData> inputs);
}

public class DynamicEval : IDynamicEval, ITransientDependency
{
    public Task<T> Eval<T>(string expression, IEnumerable<DynamicData> inputs)
    {
        // A new Interpreter per call, so no variables or settings carry over between evaluations.
        return Task.FromResult(new Interpreter().Eval<T>(expression, ToParameters(inputs)));
    }

    public Task<object> Eval(string expression, Type type, IEnumerable<DynamicData> inputs)
    {
        return Task.FromResult(new Interpreter().Eval(expression, type, ToParameters(inputs)));
    }

    private static Parameter[] ToParameters(IEnumerable<DynamicData> inputs)
    {
        // Each input's declared Type, not the runtime type of its value, is the type the
        // expression sees.
        return inputs.Select(i => new Parameter(i.Name, i.Type, i.Value)).ToArray();
    }
}
