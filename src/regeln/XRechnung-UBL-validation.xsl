<?xml version="1.0" encoding="UTF-8"?>
<!-- Eingebaute Mindestregeln: ein Auszug der XRechnung-Regeln (BR-DE) für UBL in XSLT 1.0, Ausgabe als SVRL. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform"
    xmlns:svrl="http://purl.oclc.org/dsdl/svrl"
    xmlns:cac="urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2"
    xmlns:cbc="urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2">
  <xsl:output method="xml" indent="yes"/>
  <xsl:template match="/">
    <svrl:schematron-output title="XRechnung UBL (Auszug)">
      <xsl:apply-templates select="*"/>
    </svrl:schematron-output>
  </xsl:template>
  <xsl:template match="/*">
    <xsl:if test="not(cac:PaymentMeans)">
      <svrl:failed-assert id="BR-DE-1" flag="fatal" location="/*">
        <svrl:text>Eine Rechnung muss Angaben zu den Zahlungsanweisungen enthalten (BG-16).</svrl:text></svrl:failed-assert>
    </xsl:if>
    <xsl:if test="not(normalize-space(cbc:BuyerReference))">
      <svrl:failed-assert id="BR-DE-15" flag="fatal" location="/*">
        <svrl:text>Die Käuferreferenz (BT-10) muss übermittelt werden.</svrl:text></svrl:failed-assert>
    </xsl:if>
    <xsl:for-each select="cac:PaymentMeans[cbc:PaymentMeansCode = '58']/cac:PayeeFinancialAccount/cbc:ID">
      <xsl:if test="string-length(normalize-space(.)) &lt; 15 or string-length(normalize-space(.)) &gt; 34 or translate(substring(normalize-space(.), 1, 2), 'ABCDEFGHIJKLMNOPQRSTUVWXYZ', '') != ''">
        <svrl:failed-assert id="BR-DE-19" flag="warning" location="/*/*[local-name()='PaymentMeans'][{count(../../preceding-sibling::cac:PaymentMeans) + 1}]/*[local-name()='PayeeFinancialAccount']/*[local-name()='ID']">
          <svrl:text>Die Kennung des Zahlungskontos (BT-84) sollte eine gültige IBAN sein.</svrl:text></svrl:failed-assert>
      </xsl:if>
    </xsl:for-each>
  </xsl:template>
</xsl:stylesheet>
