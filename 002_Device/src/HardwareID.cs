namespace Device
{   
    /// <summary>
    /// Типы приборов
    /// </summary>
    public enum HardwareID
    { 
        /// <summary>
        /// Неопределенный тип
        /// </summary>
        Undefined,

        /// <summary>
        /// Измеритель комбинированный Центавр серии ИКЦ-Ц
        /// </summary>
        CCM,

        /// <summary>
        /// Измеритель-сигнализатор комбинированный Центавр серии ИСКРА-Ц
        /// </summary>
        CCMS
    }
}
