create table arelloagents (agentid ntext, name ntext, address ntext, image ntext, officephone ntext, officefax ntext, licencenumber ntext, licencetype ntext, licencestatus ntext, licencefirstissueddate ntext, licencelastrenualdate ntext, licenceexpirationdate ntext, updateinfo ntext);
create table eventlog ([event] ntext);
