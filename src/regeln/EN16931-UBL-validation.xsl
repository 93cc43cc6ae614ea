<?xml version="1.0" encoding="UTF-8"?>
<!-- Eingebaute Mindestregeln: ein Auszug der EN-16931-Geschäftsregeln für UBL (Invoice, CreditNote) in XSLT 1.0, Ausgabe als SVRL. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform"
    xmlns:svrl="http://purl.oclc.org/dsdl/svrl"
    xmlns:cac="urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2"
    xmlns:cbc="urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2">
  <xsl:output method="xml" indent="yes"/>
  <xsl:template match="/">
    <svrl:schematron-output title="EN 16931 UBL (Auszug)">
      <xsl:apply-templates select="*"/>
    </svrl:schematron-output>
  </xsl:template>
  <xsl:template match="/*">
    <xsl:variable name="seller" select="cac:AccountingSupplierParty/cac:Party"/>
    <xsl:if test="not(cbc:CustomizationID)">
      <svrl:failed-assert id="BR-01" flag="fatal" location="/*">
        <svrl:text>Eine Rechnung muss eine Spezifikationskennung haben (BT-24).</svrl:text></svrl:failed-assert>
    </xsl:if>
    <xsl:if test="not(normalize-space(cbc:ID))">
      <svrl:failed-assert id="BR-02" flag="fatal" location="/*">
        <svrl:text>Eine Rechnung muss eine Rechnungsnummer haben (BT-1).</svrl:text></svrl:failed-assert>
    </xsl:if>
    <xsl:if test="not(normalize-space(cbc:IssueDate))">
      <svrl:failed-assert id="BR-03" flag="fatal" location="/*">
        <svrl:text>Eine Rechnung muss ein Rechnungsdatum haben (BT-2).</svrl:text></svrl:failed-assert>
    </xsl:if>
    <xsl:if test="not(normalize-space(cbc:InvoiceTypeCode | cbc:CreditNoteTypeCode))">
      <svrl:failed-assert id="BR-04" flag="fatal" location="/*">
        <svrl:text>Eine Rechnung muss einen Code der Rechnungsart haben (BT-3).</svrl:text></svrl:failed-assert>
    </xsl:if>
    <xsl:if test="not(normalize-space(cbc:DocumentCurrencyCode))">
      <svrl:failed-assert id="BR-05" flag="fatal" location="/*">
        <svrl:text>Eine Rechnung muss einen Code der Rechnungswährung haben (BT-5).</svrl:text></svrl:failed-assert>
    </xsl:if>
    <xsl:if test="not(normalize-space($seller/cac:PartyLegalEntity/cbc:RegistrationName))">
      <svrl:failed-assert id="BR-06" flag="fatal" location="/*/*[local-name()='AccountingSupplierParty']">
        <svrl:text>Eine Rechnung muss den Namen des Verkäufers enthalten (BT-27).</svrl:text></svrl:failed-assert>
    </xsl:if>
    <xsl:if test="not(normalize-space(cac:AccountingCustomerParty/cac:Party/cac:PartyLegalEntity/cbc:RegistrationName))">
      <svrl:failed-assert id="BR-07" flag="fatal" location="/*/*[local-name()='AccountingCustomerParty']">
        <svrl:text>Eine Rechnung muss den Namen des Käufers enthalten (BT-44).</svrl:text></svrl:failed-assert>
    </xsl:if>
    <xsl:if test="not($seller/cac:PostalAddress)">
      <svrl:failed-assert id="BR-08" flag="fatal" location="/*/*[local-name()='AccountingSupplierParty']">
        <svrl:text>Eine Rechnung muss die Postanschrift des Verkäufers enthalten (BG-5).</svrl:text></svrl:failed-assert>
    </xsl:if>
    <xsl:if test="not(cac:InvoiceLine | cac:CreditNoteLine)">
      <svrl:failed-assert id="BR-16" flag="fatal" location="/*">
        <svrl:text>Eine Rechnung muss mindestens eine Rechnungsposition haben (BG-25).</svrl:text></svrl:failed-assert>
    </xsl:if>
  </xsl:template>
</xsl:stylesheet>
