namespace com.pelvitia.mc.tool.ui
{
    /// <summary>
    /// MQTT チェックの結果
    /// </summary>
    public enum MQTTResult
    {
        OK,
        CONNECTION_ERROR,
        INVALID_CONFIGURATION,
    }
}
