namespace MelveDex.Engine.Plugin.Verifone.Point
{
    /// <summary>
    /// The XML element names of the terminal's protocol.
    /// </summary>
    internal enum XDocumentElements
    {
        TRANSACTION, RESPONSE, FUNCTION_TYPE, COMMAND, RESULT_CODE, MAC_LABEL, COUNTER, MAC,
        LINE_ITEM, LINE_ITEM_ID, LINE_ITEM_DESCRIPTION, LINE_ITEM_UNIT_PRICE, LINE_ITEM_QUANTITY, LINE_ITEM_AMOUNT,
        LINE_ITEM_DISCOUNT, LINE_ITEM_TAX, LINE_ITEM_CATEGORY,
        OFFER_ID, OFFER_DESCRIPTION, OFFER_UNIT_PRICE, OFFER_QUANTITY, OFFER_AMOUNT, OFFER_DISCOUNT, OFFER_TAX
    }

    internal enum XDocumentAttributes { ITEM_ID }

    internal enum FunctionTypes { SECURITY, SESSION, PAYMENT, SECONDARYPORT, DEVICE, REPORT, LINE_ITEM, BARCODE }

    internal enum CommandTypes
    {
        REGISTER, START, FINISH, CAPTURE, CREDIT, VOID, CANCEL, SIGNATURE, LAST_TRAN,
        ACTIVATE, ADD_VALUE, BALANCE, GIFT_CLOSE, DEACTIVATE, ADD, REMOVEONE, REMOVEALL, SHOW, BCCONFIG
    }

    internal static class BarcodeSettings
    {
        internal enum BarcodeElement
        {
            BCCFG_TRIGMODE, BCCFG_AUTOBEEP, BCCFG_PICKLIST, BCCFG_SESTIMEOUT, BCCFG_PHONDISMODE, BCSCAN_TIMEOUT, BCSCAN_ENCODE
        }
    }
}
