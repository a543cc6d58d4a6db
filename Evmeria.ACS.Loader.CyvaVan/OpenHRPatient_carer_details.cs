namespace Evmeria.ACS.Loader.CyvaVan {
    using System.Xml.Serialization;

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.1")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    public class OpenHRPatient_carer_details {
        
        private string pca_per_idField;
        
        private string pca_responsible_pctField;
        
        private System.Nullable<System.DateTime> pca_authorisation_dateField;
        
        private string pca_relationshipField;
        
        private string pca_titleField;
        
        private string pca_forenamesField;
        
        private string pca_surnameField;
        
        private string pca_sexField;
        
        private System.Nullable<System.DateTime> pca_dofbField;
        
        private string pca_tel1Field;
        
        private string pca_tel2Field;
        
        private string pca_pat_idField;
        
        private string pca_keyField;
        
        public string pca_per_id {
            get {
                return this.pca_per_idField;
            }
            set {
                this.pca_per_idField = value;
            }
        }
        
        public string pca_responsible_pct {
            get {
                return this.pca_responsible_pctField;
            }
            set {
                this.pca_responsible_pctField = value;
            }
        }
        
        public System.Nullable<System.DateTime> pca_authorisation_date {
            get {
                return this.pca_authorisation_dateField;
            }
            set {
                this.pca_authorisation_dateField = value;
            }
        }
        
        public string pca_relationship {
            get {
                return this.pca_relationshipField;
            }
            set {
                this.pca_relationshipField = value;
            }
        }
        
        public string pca_title {
            get {
                return this.pca_titleField;
            }
            set {
                this.pca_titleField = value;
            }
        }
        
        public string pca_forenames {
            get {
                return this.pca_forenamesField;
            }
            set {
                this.pca_forenamesField = value;
            }
        }
        
        public string pca_surname {
            get {
                return this.pca_surnameField;
            }
            set {
                this.pca_surnameField = value;
            }
        }
        
        public string pca_sex {
            get {
                return this.pca_sexField;
            }
            set {
                this.pca_sexField = value;
            }
        }
        
        public System.Nullable<System.DateTime> pca_dofb {
            get {
                return this.pca_dofbField;
            }
            set {
                this.pca_dofbField = value;
            }
        }
        
        public string pca_tel1 {
            get {
                return this.pca_tel1Field;
            }
            set {
                this.pca_tel1Field = value;
            }
        }
        
        public string pca_tel2 {
            get {
                return this.pca_tel2Field;
            }
            set {
                this.pca_tel2Field = value;
            }
        }

        public string pca_pat_id {
            get {
                return this.pca_pat_idField;
            }
            set {
                this.pca_pat_idField = value;
            }
        }

        public string pca_key {
            get {
                return this.pca_keyField;
            }
            set {
                this.pca_keyField = value;
            }
        }
    }
}
