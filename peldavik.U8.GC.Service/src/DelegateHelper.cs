/// <summary>
/// 函数转换委托
/// </summary>
internal delegate TResult RefParamCallback4<T1, T2, T3, T4, TResult>(T1 p0, T2 p1, T3 p2, ref T4 p3);
/// <summary>
/// 函数转换委托
/// </summary>
internal delegate TResult RefParamCallback5<T1, T2, T3, T4, T5, TResult>(T1 p0, T2 p1, T3 p2, T4 p3, ref T5 p4);
/// <summary>
/// 函数转换委托
/// </summary>
internal delegate TResult RefParamCallback6<T1, T2, T3, T4, T5, T6, TResult>(T1 p0, T2 p1, T3 p2, T4 p3, T5 p4, ref T6 p5);

/// <summary>
/// The number in each name is the parameter count. Here the fifth and eighth parameters are passed
/// by ref, so a method with by-reference arguments in those places can be held as a delegate.
/// </summary>
internal delegate TResult RefParamCallback10<T1, T2, T3, T4, T5, T6, T7, T8, T9, T10, TResult>(T1 p0, T2 p1, T3 p2, T4 p3, ref T5 p4, T6 p5, T7 p6, ref T8 p7, T9 p8, T10 p9);
/// <summary>
/// Eleven parameters; the eighth, ninth and tenth are passed by ref.
/// </summary>
internal delegate TResult RefParamCallback11<T1, T2, T3, T4, T5, T6, T7, T8, T9, T10, T11, TResult>(T1 p0, T2 p1, T3 p2, T4 p3, T5 p4, T6 p5, T7 p6, ref T8 p7, ref T9 p8, ref T10 p9, T11 p10);

/// <summary>
/// Fifteen parameters; the seventh and the ninth through twelfth are passed by ref.
/// </summary>
internal delegate TResult RefParamCallback15<T1, T2, T3, T4, T5, T6, T7, T8, T9, T10, T11, T12, T13, T14, T15, TResult>(T1 p0, T2 p1, T3 p2, T4 p3, T5 p4, T6 p5, ref T7 p6, T8 p7, ref T9 p8, ref T10 p9, ref T11 p10, ref T12 p11, T13 p12, T14 p13, T15 p14);
