/// <summary>
/// 引数、戻り値なしのコールバック
/// </summary>
public delegate void Callback();

/// <summary>
/// 引数(１つ)あり戻り値なしのコールバック
/// </summary>
public delegate void Callback<T>(T arg1);

/// <summary>
/// 引数(２つ)あり戻り値なしのコールバック
/// </summary>
public delegate void Callback<T,U>(T arg1,U arg2);

/// <summary>
/// 引数(３つ)あり戻り値なしのコールバック
/// </summary>
public delegate void Callback<T,U,V>(T arg1,U arg2,V arg3);
