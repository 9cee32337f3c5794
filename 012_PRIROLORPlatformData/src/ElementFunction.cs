namespace PRIROLOR.Platform.Data
{
    /// <summary>
    /// An element-wise function without input
    /// </summary>
    /// <typeparam name="TOut"></typeparam>
    /// <returns></returns>
    public delegate TOut ElementFunction<TOut>();

    /// <summary>
    /// A unary element-wise function
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <typeparam name="TOut"></typeparam>
    /// <param name="input"></param>
    /// <returns></returns>
    public delegate TOut ElementFunction<T, TOut>(T input);

    /// <summary>
    /// A binary element-wise function
    /// </summary>
    /// <typeparam name="T1"></typeparam>
    /// <typeparam name="T2"></typeparam>
    /// <typeparam name="TOut"></typeparam>
    /// <param name="input1"></param>
    /// <param name="input2"></param>
    /// <returns></returns>
    public delegate TOut ElementFunction<T1, T2, TOut>(T1 input1, T2 input2);
}
