namespace Device
{
    /// <summary>
    /// Signature for handlers of ConnectionStateChanged. The bool carries the connection state
    /// after the change, so a handler can act on it without querying the driver again. It should
    /// match what IsConnected reports for the same change.
    /// </summary>
    public delegate void ConnectionStateChangedEventHandler(object sender, bool newState);

    /// <summary>
    /// Shared contract for drivers of instruments attached over a COM port. Every operation except
    /// CloseDevice returns a uint status instead of throwing, so callers must check that value
    /// after each call. An out value is only meaningful when the call reports success. Reads and
    /// writes are split by type because the value is marshalled at a fixed width: 8, 16 and 32 bits
    /// in signed and unsigned forms, float, double, string and byte array. A caller must pick the
    /// method that matches the width the instrument stores for that paramIndex. ReadParameterArray
    /// takes the expected byte count from the caller, since the array length cannot be inferred
    /// from the index alone. Flash writes are addressed by sector plus offset and size.
    /// EraseFlashSector is a separate call, so ordering erase before write is left to the caller.
    /// ReadWriteRawData passes frameCount, buffer and dataSize by ref so the driver can replace the
    /// buffer and report how much was exchanged.
    /// </summary>
    public interface IComDeviceDriver
    {
        ///////////////////////////////
        /// Атрибуты
        
        bool IsConnected { get; }

        ///////////////////////////////
        /// События

        event ConnectionStateChangedEventHandler ConnectionStateChanged;
        

        ///////////////////////////////
        /// Методы

        /// <summary>
        /// Открытие COM-порта
        /// </summary>
        uint OpenDevice();

        /// <summary>
        /// Закрытие COM-порта
        /// </summary>
        void CloseDevice();

        /// <summary>
        /// Выполнение программного сброса МК прибора
        /// </summary>
        uint RebootDevice();

        /// <summary>
        /// Чтение целочисленного знакового 8-битового параметра
        /// </summary>
        uint ReadParameterInt8(int paramIndex, out sbyte paramValue);

        /// <summary>
        /// Чтение целочисленного беззнакового 8-битового параметра
        /// </summary>
        uint ReadParameterUInt8(int paramIndex, out byte paramValue);        

        /// <summary>
        /// Чтение целочисленного знакового 16-битового параметра
        /// </summary>
        uint ReadParameterInt16(int paramIndex, out short paramValue);

        /// <summary>
        /// Чтение целочисленного беззнакового 16-битового параметра
        /// </summary>
        uint ReadParameterUInt16(int paramIndex, out ushort paramValue);

        /// <summary>
        /// Чтение целочисленного знакового 32-битового параметра
        /// </summary>
        uint ReadParameterInt32(int paramIndex, out int paramValue);

        /// <summary>
        /// Чтение целочисленного беззнакового 32-битового параметра
        /// </summary>
        uint ReadParameterUInt32(int paramIndex, out uint paramValue);

        /// <summary>
        /// Чтение параметра типа 'float'
        /// </summary>
        uint ReadParameterFloat(int paramIndex, out float paramValue);

        /// <summary>
        /// Чтение параметра типа 'double'
        /// </summary>
        uint ReadParameterDouble(int paramIndex, out double paramValue);

        /// <summary>
        /// Чтение строки
        /// </summary>
        uint ReadParameterString(int paramIndex, out string paramValue);

        /// <summary>
        /// Чтение массива байт
        /// </summary>
        uint ReadParameterArray(int paramIndex, out byte[] paramValue, int paramSize);


        /// <summary>
        /// Запись целочисленного знакового 8-битового параметра
        /// </summary>
        uint WriteParameterInt8(int paramIndex, sbyte paramValue);

        /// <summary>
        /// Запись целочисленного беззнакового 8-битового параметра
        /// </summary>
        uint WriteParameterUInt8(int paramIndex, byte paramValue);

        /// <summary>
        /// Запись целочисленного знакового 16-битового параметра
        /// </summary>
        uint WriteParameterInt16(int paramIndex, short paramValue);

        /// <summary>
        /// Запись целочисленного беззнакового 16-битового параметра
        /// </summary>
        uint WriteParameterUInt16(int paramIndex, ushort paramValue);

        /// <summary>
        /// Запись целочисленного знакового 32-битового параметра
        /// </summary>
        uint WriteParameterInt32(int paramIndex, int paramValue);

        /// <summary>
        /// Запись целочисленного беззнакового 32-битового параметра
        /// </summary>
        uint WriteParameterUInt32(int paramIndex, uint paramValue);

        /// <summary>
        /// Запись параметра типа 'float'
        /// </summary>
        uint WriteParameterFloat(int paramIndex, float paramValue);

        /// <summary>
        /// Запись параметра типа 'double'
        /// </summary>
        uint WriteParameterDouble(int paramIndex, double paramValue);

        /// <summary>
        /// Запись строки
        /// </summary>
        uint WriteParameterString(int paramIndex, string paramValue);

        /// <summary>
        /// Запись массива байт
        /// </summary>
        uint WriteParameterArray(int paramIndex, byte[] paramValue);


        /// <summary>
        /// Вызов функции прибора (без параметров)
        /// </summary>
        uint TriggerFunction(int functionId);


        /// <summary>
        /// Очистка сектора флэш-памяти
        /// </summary>
        uint EraseFlashSector(uint sectorNumber);

        /// <summary>
        /// Запись блока данных в сектор флэш-памяти
        /// </summary>
        uint WriteFlashSector(uint sectorNumber, uint offset, uint size, byte[] data);


        /// <summary>
        /// Обмен промежуточными данными по протоколу 'protocolId' (передача и/или получение)
        /// В случае чтения - после вызова метода в 'frameCount' заносится количество считанных фреймов 
        /// </summary>
        uint ReadWriteRawData(uint protocolId, ref int frameCount, ref byte[] buffer, ref int dataSize);
    }
}
