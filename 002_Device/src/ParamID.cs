namespace Device
{
    /// <summary>
    /// Перечисление идентификаторов параметров прибора
    /// </summary>
    public enum ParamID
    {
        /// <summary>
        /// Версия ПО прибора
        /// </summary>
        FirmwareVersion = 1,

        /// <summary>
        /// Тип прибора
        /// </summary>
        TypeLabel ,

        /// <summary>
        /// Наработка
        /// </summary>        
        OperatingHours        
    }
}
