/* Codigos dos combustiveis no SiTef (COD_TICKET_TEF, TEF dedicado): os combustiveis sem codigo recebem o codigo que
   a Ticket Car lhes atribuiu (COD_TICKETCAR) */
UPDATE COMBUSTIVEL SET COD_TICKET_TEF = COD_TICKETCAR WHERE COD_TICKET_TEF IS NULL AND COD_TICKETCAR IS NOT NULL;
